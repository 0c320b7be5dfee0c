/*
 * Serves the SOAP API's sales-order operations. It creates, updates and derives (processes)
 * orders, reads them back as Order data objects, deletes them, adds order locks, and lists
 * coupons, central transactors and order texts. The three write entry points each validate their
 * input and obtain a SalesOrder: a new one, a loaded one, or one built from a source order. Each
 * then hands it to one shared routine that applies the request inside a transaction, saves it and
 * re-reads the result. All read operations build a WHERE clause and run it through one shared
 * query builder, which issues a header query plus per-order queries for positions, variants,
 * serial numbers, open items and payments. Most methods report failure by setting ResponseCode
 * "ERROR", a numeric ErrCode and a message on the response object they were given, which is also
 * what they return.
 */
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.TalsaLor.PrintServices;
using dorrador.TalsaLor.Sales.Coupons;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using wfEnumSalesPosTypes = dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// Holds only static methods and no state of its own. Every method works through the ClientInfo
    /// it is given, which supplies the data connection (transactions), settings and event logging.
    /// </summary>
    public class OrderData
    {
        /// <summary>
        /// Tells moSaveSalesOrder which entry point called it. The value decides whether existing
        /// positions are first marked for deletion, whether a referenced position is looked up by
        /// OrderPosID or by ReferencePosID, and whether position texts are refreshed on a language
        /// change.
        /// </summary>
        private enum OrderMethod
        {
            CreateSalesOrder = 0,
            UpdateSalesOrder = 1,
            ProcessSalesOrder = 2
        }

        /// <summary>
        /// Validates the request, prepares a fresh SalesOrder with order type, customer and
        /// division, then delegates everything else to moSaveSalesOrder. Each failed check returns
        /// at once with its own ErrCode, so nothing is saved. The same oRes object is filled and
        /// returned.
        /// </summary>
        public static ResponseSalesOrder goCreateSalesOrder(ClientInfo oClientInfo, Order oOrder, ResponseSalesOrder oRes)
        {
            try
            {
                SalesOrder oSalesOrder;

                // The SalesOrder object is created up front, but it is only initialised by gbNew
                // once the customer and position checks have passed.
                oSalesOrder = new SalesOrder();

                // Zwingende Daten überprüfen
                if (oOrder.Customer == null)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "1";
                    oRes.ErrMsg = "Es wurde kein Kunde übergeben";
                    return oRes;
                }

                // An empty position list is rejected with code 2 before any database work is done.
                // A null list would throw and end in the catch below with code 17.
                if (oOrder.OrderPositions.Count == 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "2";
                    oRes.ErrMsg = "Keine Belegpositionen zum Anlegen übergeben";
                    return oRes;
                }

                // A customer ID of 0 means "look it up by customer number". The resolved ID is
                // written back into the request's Customer object, and that object is later copied
                // into the response (oRes.Customer), so the caller sees the resolved ID. A lookup
                // result of 0 means no customer matched, which gives code 11.
                if (oOrder.Customer.CustomerID == 0)
                {
                    oOrder.Customer.CustomerID = SoapAPITools.glGetCustomerIDFromCustomerNumber(oClientInfo, oOrder.Customer.CustomerNumber);
                    if (oOrder.Customer.CustomerID == 0)
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "11";
                        oRes.ErrMsg = "Es wurde kein gültiger Kunde übergeben";
                        return oRes;
                    }
                }

                // gbNew initialises the empty document. It runs before the order type and customer
                // are applied to it.
                if (oSalesOrder.gbNew(oClientInfo) == false)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "3";
                    oRes.ErrMsg = "Fehler beim Initialisieren des Beleges";
                    return oRes;
                }

                int lOrderTypeID;
                lOrderTypeID = oOrder.OrderTypeID;

                // An order type of 0 falls back to the SalesOrderType setting, converted with
                // glCInt. Only an explicitly passed type is checked against tdSalesOrderTypes
                // (code 18). The value from the setting goes straight to gbInitOrderType, whose
                // failure gives code 4.
                if (lOrderTypeID == 0)
                {
                    lOrderTypeID = DataTypeFunctions.glCInt(SoapAPITools.gsGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.SalesOrderType));
                }
                else
                {
                    if (DataMethods.gbDBExists(oClientInfo, "OrderType", "tdSalesOrderTypes", "OrderType=" + lOrderTypeID.ToString()) == false)
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "18";
                        oRes.ErrMsg = "Die übergebene Belegart existiert nicht";
                        return oRes;
                    }
                }

                if (oSalesOrder.gbInitOrderType(oClientInfo, lOrderTypeID) == false)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "4";
                    oRes.ErrMsg = "Fehler beim Initialisieren der Belegart";
                    return oRes;
                }

                // The customer is set through SalesOrderMethods.gbSetCustomer rather than as a raw
                // property; a false result gives code 5.
                if (SalesOrderMethods.gbSetCustomer(oClientInfo, oSalesOrder, oOrder.Customer.CustomerID) == false)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "5";
                    oRes.ErrMsg = "Fehler beim Setzen des Kunden";
                    return oRes;
                }

                int lDivisionNr;
                lDivisionNr = oOrder.DivisionNr;

                // A division of 0 falls back to the CreateSalesOrderDivisionNr setting. For
                // example, a request with DivisionNr 0 and a setting of 2 stores DivisionNr 2. If
                // the value is still 0 or less after the fallback, DivisionNr is not written and
                // keeps whatever the initialised document holds.
                if (lDivisionNr == 0)
                {
                    lDivisionNr = DataTypeFunctions.glCInt(SoapAPITools.gsGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.CreateSalesOrderDivisionNr));
                }

                if (lDivisionNr > 0)
                {
                    oSalesOrder.oMember.Prop("DivisionNr", lDivisionNr);
                }

                // The shared routine's result replaces oRes. From here on, all header fields,
                // positions, saving and re-reading happen in moSaveSalesOrder.
                oRes = moSaveSalesOrder(oClientInfo, oOrder, oRes, oSalesOrder, OrderMethod.CreateSalesOrder);
            }
            catch (Exception ex)
            {
                // Reached only by exceptions thrown in this method itself, because
                // moSaveSalesOrder catches its own. It uses the same code 17 as that routine's
                // catch, and the exception text goes to the system event log, not to the caller.
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "17";
                oRes.ErrMsg = "Fehler beim Speichern der Bestellung";
                oClientInfo.LogSysEvent("SoapAPI - goCreateSalesOrder: " + ex.Message, Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oRes;
        }

        /// <summary>
        /// Resolves the target order, refuses orders reported as read-only, loads the order and
        /// passes it to moSaveSalesOrder with the Update flag. There, positions the request does
        /// not mention are marked deleted.
        /// </summary>
        public static ResponseSalesOrder goUpdateSalesOrder(ClientInfo oClientInfo, Order oOrder, ResponseSalesOrder oRes)
        {
            try
            {
                SalesOrder oSalesOrder;

                oSalesOrder = new SalesOrder();

                int lOrderID = oOrder.OrderID;
                // Both branches query tdSalesOrders, so a nonexistent order gives 0 in either
                // case. With OrderID 0 the order is found by OrderNumber, converted for SQL with
                // gs2Sql. With a nonzero OrderID that ID is re-read, which confirms it exists.
                // Either way, 0 leads to code 21.
                if (oOrder.OrderID == 0)
                {
                    lOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdSalesOrders", "OrderNumber=" + oOrder.OrderNumber.gs2Sql());
                }
                else
                {
                    lOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdSalesOrders", "OrderID=" + oOrder.OrderID.ToString());
                }

                if (lOrderID == 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "21";
                    oRes.ErrMsg = "Es wurde kein gültiger Beleg übergeben";
                    return oRes;
                }

                string sErrMsg = string.Empty;
                // A true result means the order must not be changed. The reason, returned through
                // the ref string, becomes the response message with code 25.
                if (SalesOrderInfo.gbGetOrderInfoReadOnly(oClientInfo, lOrderID, ref sErrMsg))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "25";
                    oRes.ErrMsg = sErrMsg;
                    return oRes;
                }

                // Loads the full order with its positions and payments into oSalesOrder. Failure
                // gives code 22.
                if (oSalesOrder.gbLoad(oClientInfo, lOrderID, false) == false)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "22";
                    oRes.ErrMsg = "Fehler beim Laden des Beleges";
                    return oRes;
                }

                oRes = moSaveSalesOrder(oClientInfo, oOrder, oRes, oSalesOrder, OrderMethod.UpdateSalesOrder);
            }
            catch (Exception ex)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "23";
                oRes.ErrMsg = "Fehler beim Ändern der Bestellung";
                oClientInfo.LogSysEvent("SoapAPI - goUpdateSalesOrder: " + ex.Message, Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oRes;
        }

        /// <summary>
        /// Creates a follow-up document of a given order type from an existing source order, then
        /// applies the request to it. The source order must exist (code 21), and the request must
        /// carry an existing order type greater than 0 (code 27). Positions in the request refer to
        /// the source order's OrderPosIDs; moSaveSalesOrder matches them against the copied
        /// positions' ReferencePosID.
        /// </summary>
        public static ResponseSalesOrder goProcessSalesOrder(ClientInfo oClientInfo, int lSourceOrderID, Order oOrder, ResponseSalesOrder oRes)
        {
            try
            {
                if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdSalesOrders", "OrderID=" + lSourceOrderID.ToString()) == false)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "21";
                    oRes.ErrMsg = "Es wurde kein gültiger Beleg übergeben";
                    return oRes;
                }

                // When oOrder is null or its OrderTypeID is not positive, the left operand of the
                // OR is already true. The OR short-circuits, so the database check that
                // dereferences oOrder never runs in that case.
                if ((oOrder != null && oOrder.OrderTypeID > 0) == false || DataMethods.gbDBExists(oClientInfo, "OrderType", "tdSalesOrderTypes", "OrderType=" + oOrder.OrderTypeID.ToString()) == false)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "27";
                    oRes.ErrMsg = "Es wurde keine Belegart übergeben";
                    return oRes;
                }

                SalesOrder oSalesOrder;
                // The source order ID is passed as a string. A null result means the follow-up
                // document could not be built (code 28).
                oSalesOrder = SalesOrderMethods2.goCreateSalesOrder(oClientInfo, oOrder.OrderTypeID, lSourceOrderID.ToString());
                if (oSalesOrder == null)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "28";
                    oRes.ErrMsg = "Fehler beim Weiterverarbeiten des Belegs";
                    return oRes;
                }

                // The Process flag makes moSaveSalesOrder mark the copied positions as deleted
                // only when the request carries positions, and makes it find positions by
                // ReferencePosID.
                oRes = moSaveSalesOrder(oClientInfo, oOrder, oRes, oSalesOrder, OrderMethod.ProcessSalesOrder);
            }
            catch (Exception ex)
            {
                // Reached only for exceptions in this method's own checks or in the creation call;
                // moSaveSalesOrder handles its own exceptions.
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "26";
                oRes.ErrMsg = "Fehler beim Weiterverarbeiten des Belegs";
                oClientInfo.LogSysEvent("SoapAPI - goProcessSalesOrder: " + ex.Message, Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oRes;
        }

        /// <summary>
        /// Applies the request to an already prepared SalesOrder, in this order: currency, payments
        /// or default payment condition, language, header fields, addresses, contact, texts, flags
        /// and attributes, then positions. Next it opens a transaction, resets or adds coupons,
        /// renumbers and sorts positions, and saves twice (or rolls back in test mode). After
        /// committing it raises events, optionally mails a confirmation and re-reads the order into
        /// the response. Errors before the transaction return without any rollback; errors after it
        /// roll back.
        /// </summary>
        private static ResponseSalesOrder moSaveSalesOrder(ClientInfo oClientInfo, Order oOrder, ResponseSalesOrder oRes, SalesOrder oSalesOrder, OrderMethod oOrderMethod)
        {
            try
            {
                // Read once per call. When true, each position carries a list of variants, each
                // with its own serial numbers. When false, a position carries a single VariantID
                // and a SerialNumbers string. mlstGetSalesOrders reads the same setting, so read
                // and write use the same shape.
                bool bMultiSameVariant = SoapAPITools.gbGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.MultipleOrderPosVarOnSamePosActive);

                // An empty CurrUnit means "keep the current currency". Any other value goes
                // through gbChangeCurrency, and failure gives code 15.
                if (oOrder.CurrUnit.Length > 0)
                {
                    if (SalesOrderMethods.gbChangeCurrency(oClientInfo, oSalesOrder, oOrder.CurrUnit) == false)
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "15";
                        oRes.ErrMsg = "Fehler beim Setzen der Währung";
                        return oRes;
                    }
                }

                // Stays true unless the payment list below leaves the order with at least one
                // payment. Only while it is true is the single header PaymentConditionID applied.
                bool bRegularConditionProcessing = true;

                // The payment list is replaced by mark and sweep. Every existing payment is first
                // flagged TEMP_PaymentDeleted. Request entries that name an existing payment clear
                // that flag, new entries are appended, and the flagged ones are removed
                // afterwards.
                if (oOrder.OrderPayments.Count > 0)
                {
                    int lReDimStartIndex;
                    int lLastIndex;
                    int i;

                    // Vorhandene Zahlungsbedingungen auf delete setzen
                    foreach (SalesOrderPayment oPayment in oSalesOrder.Payments)
                    {
                        oPayment.oMember.Prop("TEMP_PaymentDeleted", true);
                    }

                    // Neue Positionen anlegen
                    foreach (OrderPayment oOrderPayment in oOrder.OrderPayments)
                    {
                        bool bNewPaymentCondition;
                        SalesOrderPayment oPayment = null;

                        bNewPaymentCondition = false;

                        // Zahlungsbedingung holen
                        if (oOrderPayment.PaymentID > 0)
                        {
                            try
                            {
                                oPayment = oSalesOrder.Payments[oOrderPayment.PaymentID - 1];
                                oPayment.oMember.Prop("TEMP_PaymentDeleted", false);
                            }
                            catch { }
                        }

                        if (oPayment == null)
                        {
                            oPayment = new SalesOrderPayment();
                            bNewPaymentCondition = true;
                        }

                        // The condition is changed only when it differs from the current one and
                        // exists in tdPaymentConditions. An unknown ID is silently ignored. The
                        // customer ID from the order is passed to gbSetPaymentCondition.
                        if (oOrderPayment.PaymentConditionIDSpecified == true)
                        {
                            if (oOrderPayment.PaymentConditionID != oPayment.oMember.lProp("PaymentCondition") && DataMethods.gbDBExists(oClientInfo, "ConditionID", "tdPaymentConditions", "ConditionID=" + oOrderPayment.PaymentConditionID.ToString()) == true)
                            {
                                // Setzen der PaymentCondition
                                oPayment.gbSetPaymentCondition(oClientInfo, oOrderPayment.PaymentConditionID, oSalesOrder.oMember.lProp("CustomerID"));
                            }
                        }

                        // IsDefault and PaymentSum are written only when the caller marked them as
                        // specified, so omitted values keep the payment's current settings.
                        if (oOrderPayment.IsDefaultSpecified == true)
                        {
                            oPayment.oMember.Prop("IsDefault", oOrderPayment.IsDefault);
                        }

                        if (oOrderPayment.PaymentSumSpecified == true)
                        {
                            oPayment.oMember.Prop("PaymentSum", oOrderPayment.PaymentSum);
                        }

                        // Position hinzufügen
                        if (bNewPaymentCondition == true)
                        {
                            if (oPayment.oMember.lProp("PaymentCondition") > 0)
                            {
                                oSalesOrder.Payments.bAdd(oPayment);
                            }
                        }
                    }

                    // Each removal shifts the later payments one place left, so original index i
                    // is found at i minus the number removed so far. With flags [true, false,
                    // true]: at i=0 index 0 is removed (offset 1); at i=1 index 0, the original
                    // second payment, is kept; at i=2 index 1, the original third payment, is
                    // removed. lLastIndex is taken before the loop so that the shrinking count
                    // does not change the number of passes.
                    lReDimStartIndex = 0;
                    lLastIndex = oSalesOrder.Payments.lCount() - 1;

                    for (i = 0; i <= lLastIndex; i++)
                    {
                        int lCurIndexBase;

                        lCurIndexBase = i - lReDimStartIndex;

                        // Payments appended in this call never had the flag set, so only old
                        // payments that no request entry named are removed.
                        if (oSalesOrder.Payments[lCurIndexBase].oMember.bProp("TEMP_PaymentDeleted", false) == true)
                        {
                            // Gelöschte Position entfernen
                            oSalesOrder.Payments.bRemove(lCurIndexBase);
                            lReDimStartIndex += 1;
                        }
                    }

                    // Zusätzliche Zahlungsbedingungen vorhanden, die Prüfung nach der Standard Zahlungsbedingung kann entfallen
                    if (oSalesOrder.Payments.lCount() > 0)
                    {
                        bRegularConditionProcessing = false;
                    }
                }

                if (bRegularConditionProcessing == true)
                {
                    // Reached when no payment list was sent or the list left no payments. A
                    // PaymentConditionID of 0 leaves the payment untouched; otherwise gbSetPayment
                    // applies it, with code 16 on failure.
                    if (oOrder.PaymentConditionID > 0)
                    {
                        if (SalesOrderMethods.gbSetPayment(oClientInfo, oSalesOrder, oOrder.PaymentConditionID) == false)
                        {
                            oRes.ResponseCode = "ERROR";
                            oRes.ErrCode = "16";
                            oRes.ErrMsg = "Fehler beim Setzen der Zahlungskondition";
                            return oRes;
                        }
                    }
                }

                // The language before any change is kept because it is compared twice: here for
                // the header texts and later for the position texts, after the positions have been
                // processed.
                var sLanguageBefore = oSalesOrder.oMember.sProp("Language");
                // The language is applied only if it is marked as specified and exists in
                // tdUserLanguages. Header texts are rebuilt and their placeholders replaced only
                // when the RefreshOrderTextsOnLanguageChange setting is on and the language really
                // changes.
                if (oOrder.LanguageSpecified == true && DataMethods.gbDBExists(oClientInfo, "LanguageID", "tdUserLanguages", "LanguageID=" + oOrder.Language.gs2Sql()))
                {
                    oSalesOrder.oMember.Prop("Language", oOrder.Language);

                    if (SoapAPITools.gbGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.RefreshOrderTextsOnLanguageChange))
                    {
                        if (sLanguageBefore != oOrder.Language)
                        {
                            oSalesOrder.gbInitTexts(oClientInfo);
                            SalesOrderMethods.gbReplacePlaceHolders(oClientInfo, oSalesOrder);
                        }
                    }
                }

                // The *Specified flags separate "not sent" from a default date or false, so an
                // omitted OrderDate or BookingDate keeps the document's value.
                if (oOrder.OrderDateSpecified == true)
                {
                    oSalesOrder.oMember.Prop("OrderDate", oOrder.OrderDate);
                }

                if (oOrder.BookingDateSpecified == true)
                {
                    oSalesOrder.oMember.Prop("BookingDate", oOrder.BookingDate);
                }

                // For string fields, an empty string means "not sent"; only non-empty values
                // overwrite the document.
                if (oOrder.ShipmentCondition.Length > 0)
                {
                    oSalesOrder.oMember.Prop("ShipmentCondition", oOrder.ShipmentCondition);
                }

                if (oOrder.DeliveryCondition.Length > 0)
                {
                    oSalesOrder.oMember.Prop("DeliveryCondition", oOrder.DeliveryCondition);
                }

                if (oOrder.DeliveryAddress != null)
                {
                    // A delivery address with AddressID 0 is looked up by AddressNumber, and the
                    // ID is written back into the request object that is later returned in the
                    // response. If no address matches, the delivery address is left unchanged
                    // without an error. Only a failing setter gives code 6.
                    if (oOrder.DeliveryAddress.AddressID == 0)
                    {
                        oOrder.DeliveryAddress.AddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", "AddressNumber=" + DataTools.gsStr2Sql(oOrder.DeliveryAddress.AddressNumber));
                    }

                    if (oOrder.DeliveryAddress.AddressID > 0)
                    {
                        if (SalesOrderMethods.gbSetDeliveryAddressID(oClientInfo, oSalesOrder, oOrder.DeliveryAddress.AddressID) == false)
                        {
                            oRes.ResponseCode = "ERROR";
                            oRes.ErrCode = "6";
                            oRes.ErrMsg = "Fehler beim Setzen der Lieferadresse";
                            return oRes;
                        }
                    }
                }

                // InvoiceTo is a customer ID. The payment address becomes that customer's
                // AddressID from tdCustomers. If the customer has no address (lookup 0), InvoiceTo
                // is ignored entirely. Otherwise InvoiceTo is stored first and the payment address
                // set after it, with code 19 on failure.
                if (oOrder.InvoiceTo != 0)
                {
                    int lCurAddressID;
                    lCurAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + oOrder.InvoiceTo.ToString());
                    if (lCurAddressID > 0)
                    {
                        oSalesOrder.oMember.Prop("InvoiceTo", oOrder.InvoiceTo);

                        if (SalesOrderMethods.gbSetPaymentAddressID(oClientInfo, oSalesOrder, lCurAddressID) == false)
                        {
                            oRes.ResponseCode = "ERROR";
                            oRes.ErrCode = "19";
                            oRes.ErrMsg = "Fehler beim Setzen der Rechnungsadresse";
                            return oRes;
                        }
                    }
                }

                if (oOrder.PriceList > 0)
                {
                    oSalesOrder.oMember.Prop("PriceList", oOrder.PriceList);
                }

                // The manual state can be given by ID or by description. The description is looked
                // up in tdSalesOrderStates only when the ID is 0, and a description that matches
                // nothing leaves the state unchanged.
                if (oOrder.ManualOrderStateID > 0 || oOrder.ManualOrderStateDesc.Length > 0)
                {
                    if (oOrder.ManualOrderStateID == 0)
                    {
                        oOrder.ManualOrderStateID = DataMethods.glGetDBValue(oClientInfo, "StateID", "tdSalesOrderStates", "StateDesc=" + DataTools.gsStr2Sql(oOrder.ManualOrderStateDesc));
                    }

                    if (oOrder.ManualOrderStateID > 0)
                    {
                        oSalesOrder.oMember.Prop("ManualOrderState", oOrder.ManualOrderStateID);
                    }
                }

                // Unlike the neighbouring fields, PartDelivery is written on every call, so a
                // request that omits it overwrites the document with the request's default value.
                oSalesOrder.oMember.Prop("PartDelivery", oOrder.PartDelivery);

                if (oOrder.CentralTransactorID > 0)
                {
                    oSalesOrder.oMember.Prop("CentralTransactor", oOrder.CentralTransactorID);
                }

                // Values are cut to fit: ManualOpenItemNumber to its first 30 characters (a
                // 35-character value keeps characters 1 to 30) and ReferenceText below to 100.
                if (oOrder.ManualOpenItemNumber.Length > 0)
                {
                    oSalesOrder.oMember.Prop("ManualOpenItemNumber", StringFunctions.Left(oOrder.ManualOpenItemNumber, 30));
                }

                if (oOrder.ReferenceOrderNumber.Length > 0)
                {
                    oSalesOrder.oMember.Prop("ReferenceOrderNumber", oOrder.ReferenceOrderNumber);
                }

                if (oOrder.ReferenceText.Length > 0)
                {
                    oSalesOrder.oMember.Prop("ReferenceText", StringFunctions.Left(oOrder.ReferenceText, 100));
                }

                if (oOrder.MemoText.Length > 0)
                {
                    oSalesOrder.oMember.Prop("MemoText", oOrder.MemoText);
                }

                // The request's WarehouseID is stored in the ConsignmentWarehouse property, but
                // only if it exists in tdWarehouses; an unknown ID is ignored.
                if (oOrder.WarehouseID > 0 && DataMethods.gbDBExists(oClientInfo, "WarehouseID", "tdWarehouses", "WarehouseID=" + oOrder.WarehouseID.ToString()))
                {
                    oSalesOrder.oMember.Prop("ConsignmentWarehouse", oOrder.WarehouseID);
                }

                if (oOrder.ContactIDSpecified == true)
                {
                    // A contact that does not belong to the order's AddressID is replaced by 0, so
                    // gbSetContact below then clears the contact rather than rejecting the
                    // request. For example, ContactID 12 from another address ends up as contact
                    // 0.
                    if (oOrder.ContactID > 0 && DataMethods.gbDBExists(oClientInfo, "ContactID", "tdContacts", "ContactID=" + oOrder.ContactID.ToString() + " AND AddressID=" + oSalesOrder.oMember.lProp("AddressID").ToString()) == false) oOrder.ContactID = 0;

                    // The comparison uses the contact stored before gbSetContact runs, so texts
                    // are rebuilt only when the contact actually changes and the setting is on.
                    // The rebuild happens before the new contact is set.
                    if (SoapAPITools.gbGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.RefreshOrderTextsOnContactChange))
                    {
                        if (oSalesOrder.oMember.lProp("ContactID") != oOrder.ContactID)
                        {
                            oSalesOrder.gbInitTexts(oClientInfo);
                        }
                    }

                    SalesOrderMethods.gbSetContact(oClientInfo, oSalesOrder, oOrder.ContactID);
                }

                // A header text ID takes precedence over a literal HeaderText. It is accepted only
                // for text types 0 or 1; the footer below accepts 0 or 2. The content in the
                // order's current language is tried first, falling back to the base text in
                // tdOrderTexts. Placeholders are then filled from the order's AddressID and
                // ContactID, which is why this step comes after the address and contact have been
                // set.
                if (oOrder.HeaderTextID > 0 && DataMethods.gbDBExists(oClientInfo, "TextID", "tdOrderTexts", "TextID=" + oOrder.HeaderTextID.ToString() + " AND TextType IN (0,1)"))
                {
                    string sHeaderText = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderTextLanguages", "TextID=" + oOrder.HeaderTextID.ToString() + " AND Language=" + DataTools.gsStr2Sql(oSalesOrder.oMember.sProp("Language")));
                    if (string.IsNullOrEmpty(sHeaderText))
                    {
                        sHeaderText = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderTexts", "TextID=" + oOrder.HeaderTextID.ToString());
                    }
                    sHeaderText = PlaceHolders.gsReplacePlaceholders(oClientInfo, oSalesOrder.oMember.lProp("AddressID"), oSalesOrder.oMember.lProp("ContactID"), sHeaderText);
                    oSalesOrder.oMember.Prop("HeaderText", sHeaderText);
                }
                else if (oOrder.HeaderText.Length > 0)
                {
                    // A literal header text gets the same placeholder replacement as a stored one.
                    string sHeaderText = oOrder.HeaderText;
                    sHeaderText = PlaceHolders.gsReplacePlaceholders(oClientInfo, oSalesOrder.oMember.lProp("AddressID"), oSalesOrder.oMember.lProp("ContactID"), sHeaderText);
                    oSalesOrder.oMember.Prop("HeaderText", sHeaderText);
                }

                // Same lookup as for the header, with text types 0 or 2 and an explicit empty
                // default for the language-specific content.
                if (oOrder.FooterTextID > 0 && DataMethods.gbDBExists(oClientInfo, "TextID", "tdOrderTexts", "TextID=" + oOrder.FooterTextID.ToString() + " AND TextType IN (0,2)"))
                {
                    string sFooterText = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderTextLanguages", "TextID=" + oOrder.FooterTextID.ToString() + " AND Language=" + DataTools.gsStr2Sql(oSalesOrder.oMember.sProp("Language")), "");
                    if (string.IsNullOrEmpty(sFooterText))
                    {
                        sFooterText = DataMethods.gsGetDBValue(oClientInfo, "TextContent", "tdOrderTexts", "TextID=" + oOrder.FooterTextID.ToString());
                    }
                    sFooterText = PlaceHolders.gsReplacePlaceholders(oClientInfo, oSalesOrder.oMember.lProp("AddressID"), oSalesOrder.oMember.lProp("ContactID"), sFooterText);
                    oSalesOrder.oMember.Prop("FooterText", sFooterText);
                }
                else if (oOrder.FooterText.Length > 0)
                {
                    string sFooterText = oOrder.FooterText;
                    sFooterText = PlaceHolders.gsReplacePlaceholders(oClientInfo, oSalesOrder.oMember.lProp("AddressID"), oSalesOrder.oMember.lProp("ContactID"), sFooterText);
                    oSalesOrder.oMember.Prop("FooterText", sFooterText);
                }

                // OrderCompleted1 and OrderCompleted are written only when flagged as specified,
                // so false is applied only when the caller asked for it.
                if (oOrder.OrderCompleted1Specified == true)
                {
                    oSalesOrder.oMember.Prop("OrderCompleted1", oOrder.OrderCompleted1);
                }

                if (oOrder.OrderCompletedSpecified == true)
                {
                    oSalesOrder.oMember.Prop("OrderCompleted", oOrder.OrderCompleted);
                }

                // Initials are accepted only if they exist in tsDatabaseUsers. They are stored in
                // the UserName property.
                if (oOrder.UserInitials.Length > 0 && DataMethods.gbDBExists(oClientInfo, "UserInitials", "tsDatabaseUsers", "UserInitials=" + oOrder.UserInitials.gs2Sql()))
                {
                    oSalesOrder.oMember.Prop("UserName", oOrder.UserInitials);
                }

                if (oOrder.DeliveryDateSpecified == true)
                {
                    oSalesOrder.oMember.Prop("DeliveryDate", oOrder.DeliveryDate);
                }

                if (oOrder.Matchcode.Length > 0)
                {
                    oSalesOrder.oMember.Prop("Matchcode", oOrder.Matchcode);
                }

                if (oOrder.ProjectIDSpecified == true)
                {
                    oSalesOrder.oMember.Prop("ProjectID", oOrder.ProjectID);
                }

                // The price type is changed through gbChangePriceType with the enum's integer
                // value rather than written as a raw property.
                if (oOrder.PriceTypeSpecified == true)
                {
                    SalesOrderMethods.gbChangePriceType(oClientInfo, oSalesOrder, (int)oOrder.PriceType);
                }

                if (oOrder.CollectiveInvoiceTypeOrderSpecified == true)
                {
                    oSalesOrder.oMember.Prop("CollectiveInvoiceTypeOrder", oOrder.CollectiveInvoiceTypeOrder);
                }

                if (oOrder.ValutaDateSpecified == true)
                {
                    oSalesOrder.oMember.Prop("ValutaDate", oOrder.ValutaDate);
                }

                // Attribute setzen
                if (oOrder.Attributes != null)
                {
                    // Names without the "Attribute_" prefix get it added, so "Color" becomes
                    // "Attribute_Color" and "Attribute_Color" stays as it is. The value check and
                    // the existence check both use the name as sent. Attributes for which
                    // gbAttributeExists is false are skipped without an error.
                    foreach (dorrador.TalsaLor.Base.SoapAPI.DataTypes.Attribute oAttribute in oOrder.Attributes)
                    {
                        string sAttributeName;

                        sAttributeName = oAttribute.AttributeName;
                        if (StringFunctions.Left(sAttributeName, 10) != "Attribute_")
                        {
                            sAttributeName = "Attribute_" + sAttributeName;
                        }

                        string sAttributeValue;
                        sAttributeValue = SoapAPITools.gsCheckAttributeValue2(oClientInfo, oAttribute.AttributeName, oAttribute.AttributeValue);

                        if (SoapAPITools.gbAttributeExists(oClientInfo, oAttribute.AttributeName))
                        {
                            oSalesOrder.oMember.Prop(sAttributeName, sAttributeValue);
                        }
                    }
                }

                // Vorhandene Positionen auf delete setzen
                OrderPosition oOrderPositionWithoutID = null;
                // Becomes true when an existing position carries a coupon; only then are coupons
                // of dropped positions reset before saving.
                bool bMainPos = false;
                // Every existing position is set to PosDeleted -1, and each position named by the
                // request resets it to 0, so positions left at -1 are the ones the request
                // omitted. On Update this always happens. On Process it happens only when
                // positions were sent, so a request without positions keeps all copied positions.
                // New orders from Create have nothing to mark.
                if (oOrderMethod == OrderMethod.UpdateSalesOrder || (oOrderMethod == OrderMethod.ProcessSalesOrder && oOrder.OrderPositions.Count > 0))
                {
                    foreach (SalesOrderPos oPos in oSalesOrder.Positions)
                    {
                        oPos.oMember.Prop("PosDeleted", -1);

                        if (oPos.oMember.lProp("CouponNumberID") > 0)
                        {
                            bMainPos = true;
                        }
                    }
                }

                // These flags record whether any position received a staged sort key or position
                // number; the matching re-sort or copy runs only after renumbering.
                var bPositionPositionNumberChange = false;
                var bPositionSortKeyChange = false;

                // Neue Positionen anlegen
                foreach (OrderPosition oOrderPosition in oOrder.OrderPositions)
                {
                    // Positions with a CouponNumberID are handled in the else branch further down.
                    // Everything else is a product, free, text, sum or title position.
                    if (oOrderPosition.CouponNumberID == 0)
                    {
                        wfEnumSalesPosTypes oPosType = wfEnumSalesPosTypes.wfSalesPosProduct;
                        SalesOrderPos oPos = new SalesOrderPos();
                        int lProductID = 0;

                        if (oOrderPosition.OrderPosID == 0)
                        {
                            #region NEU

                            switch (oOrderPosition.PosType)
                            {
                                case 1:
                                    oPosType = wfEnumSalesPosTypes.wfSalesPosProduct;
                                    break;

                                case 3:
                                    oPosType = wfEnumSalesPosTypes.wfFreePos;
                                    break;

                                case 4:
                                    oPosType = wfEnumSalesPosTypes.wfSalesPosText;
                                    break;

                                case 5:
                                    oPosType = wfEnumSalesPosTypes.cgSalesPosTypeSumPos;
                                    break;

                                case 7:
                                    oPosType = wfEnumSalesPosTypes.cgSalesPosTypeTitle;
                                    break;
                            }

                            oPos.gbNew(oClientInfo, oPosType);

                            // Product and free positions need a product. The ProductID is used if
                            // given, otherwise the ProductNumber is looked up. If neither
                            // resolves, the position is skipped with continue: nothing is added
                            // and none of its other fields are applied, and no error is reported.
                            if (oPosType == wfEnumSalesPosTypes.wfSalesPosProduct || oPosType == wfEnumSalesPosTypes.wfFreePos)
                            {
                                // Produkt finden
                                lProductID = oOrderPosition.ProductID;
                                if (lProductID == 0)
                                {
                                    lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + DataTools.gsStr2Sql(oOrderPosition.ProductNumber));
                                }

                                if (lProductID == 0) continue;

                                // The product is set before the position is added to the order.
                                // Failure gives code 8, and a failed add gives code 7.
                                if (SalesOrderPosMethods.gbSetProduct(oClientInfo, oSalesOrder, oPos, lProductID, true) == false)
                                {
                                    oRes.ResponseCode = "ERROR";
                                    oRes.ErrCode = "8";
                                    oRes.ErrMsg = "Fehler beim Setzen des Artikels";

                                    return oRes;
                                }
                            }

                            if (oSalesOrder.Positions.bAdd(oPos) == false)
                            {
                                oRes.ResponseCode = "ERROR";
                                oRes.ErrCode = "7";
                                oRes.ErrMsg = "Fehler beim Setzen der Belegposition";

                                return oRes;
                            }

                            #endregion NEU
                        }
                        else
                        {
                            #region UPDATE

                            // An existing position is found in the loaded order by OrderPosID. For
                            // Process it is found by ReferencePosID, because the request's IDs are
                            // those of the source order's positions. A position that is not found
                            // gives code 24.
                            if (oOrderMethod != OrderMethod.ProcessSalesOrder)
                            {
                                oPos = goGetPosition(oClientInfo, oSalesOrder, oOrderPosition.OrderPosID);
                            }
                            else
                            {
                                oPos = goGetPosition(oClientInfo, oSalesOrder, oOrderPosition.OrderPosID, true);
                            }

                            if (oPos != null)
                            {
                                // Clears the -1 deletion mark set above, so this position survives
                                // the save.
                                oPos.oMember.Prop("PosDeleted", 0);
                            }
                            else
                            {
                                oRes.ResponseCode = "ERROR";
                                oRes.ErrCode = "24";
                                oRes.ErrMsg = "Die Belegposition (OrderPosID: " + oOrderPosition.OrderPosID.ToString() + ") existiert nicht";

                                return oRes;
                            }

                            // For existing positions, the product and type come from the stored
                            // position; the request's ProductID and PosType are not applied.
                            lProductID = oPos.oMember.lProp("ProductID");
                            oPosType = (wfEnumSalesPosTypes)DataTypeFunctions.glCInt(oPos.oMember.lProp("PosType"));

                            #endregion UPDATE
                        }

                        // Weiterverarbeitung der sonstigen Felder
                        if (oPosType == wfEnumSalesPosTypes.wfSalesPosProduct || oPosType == wfEnumSalesPosTypes.wfFreePos)
                        {
                            if (oOrderPosition.Name1.Length > 0)
                            {
                                oPos.oMember.Prop("Name1", oOrderPosition.Name1);
                            }

                            if (oOrderPosition.Name2.Length > 0)
                            {
                                oPos.oMember.Prop("Name2", oOrderPosition.Name2);
                            }

                            if (oOrderPosition.PosText.Length > 0)
                            {
                                oPos.oMember.Prop("PosText", oOrderPosition.PosText);
                            }

                            if (oOrderPosition.Attributes != null)
                            {
                                foreach (dorrador.TalsaLor.Base.SoapAPI.DataTypes.Attribute oAttribute in oOrderPosition.Attributes)
                                {
                                    string sAttributeName;

                                    sAttributeName = oAttribute.AttributeName;
                                    if (StringFunctions.Left(sAttributeName, 10) != "Attribute_")
                                    {
                                        sAttributeName = "Attribute_" + sAttributeName;
                                    }

                                    string sAttributeValue;
                                    sAttributeValue = SoapAPITools.gsCheckAttributeValue2(oClientInfo, oAttribute.AttributeName, oAttribute.AttributeValue);

                                    if (SoapAPITools.gbAttributeExists(oClientInfo, oAttribute.AttributeName))
                                    {
                                        oPos.oMember.Prop(sAttributeName, sAttributeValue);
                                    }
                                }
                            }

                            // Quantity is always written, even if the caller left it at its
                            // default. The variant code below reads this value back as the variant
                            // quantity.
                            oPos.oMember.Prop("Quantity", oOrderPosition.Quantity);

                            // The tax key is written when flagged as specified or when it is
                            // nonzero, so an explicit 0 needs the flag.
                            if (oOrderPosition.TaxKeySpecified == true || oOrderPosition.TaxKey != 0)
                            {
                                oPos.oMember.Prop("TaxKey", oOrderPosition.TaxKey);
                            }

                            // Without RecalcPos, the request's price and discount are taken as
                            // they are and PriceManual is set. With RecalcPos, the prices
                            // determined for the product are kept.
                            if (oOrder.RecalcPos == false)
                            {
                                oPos.oMember.Prop("Discount", oOrderPosition.Discount);
                                oPos.oMember.Prop("Price", oOrderPosition.Price);
                                oPos.oMember.Prop("PriceManual", true);
                            }

                            if (bMultiSameVariant == true)
                            {
                                // Variants are replaced only when flagged as specified; then all
                                // existing variants are cleared and rebuilt from the request.
                                if (oOrderPosition.OrderPositionVariantsSpecified == true)
                                {
                                    oPos.gClearVariants();

                                    foreach (OrderPositionVariant oVariant in oOrderPosition.OrderPositionVariants)
                                    {
                                        SalesOrderPosVar varSO = new SalesOrderPosVar();
                                        varSO.oMember.Prop("VariantID", oVariant.VariantID);
                                        varSO.oMember.Prop("Quantity", oVariant.Quantity);

                                        foreach (OrderPositionSerialNumber oSerialNumber in oVariant.OrderPositionSerialNumbers)
                                        {
                                            // A serial number without an IdentGroup is resolved
                                            // from the product, variant and serial text, and the
                                            // first ident group found is used. Serials that still
                                            // have no positive IdentGroup after the lookup are
                                            // dropped.
                                            if (oSerialNumber.IdentGroup <= 0 && oSerialNumber.SerialNumber.bIsNotNullOrEmpty())
                                            {
                                                System.Collections.Generic.List<int> identGroups = SoapAPITools.glstGetIdentGroupsFromSerialNumbers(oClientInfo, lProductID, oVariant.VariantID, oSerialNumber.SerialNumber);
                                                if (identGroups.Count >= 1)
                                                {
                                                    oSerialNumber.IdentGroup = identGroups[0];
                                                }
                                            }

                                            if (oSerialNumber.IdentGroup > 0)
                                            {
                                                varSO.SerialNumbers.Add(oSerialNumber.IdentGroup);
                                            }
                                        }

                                        oPos.Variants.Add(varSO);
                                    }
                                }
                            }
                            else
                            {
                                // A VariantID without serial numbers replaces the variants with
                                // one variant that takes the whole position quantity. A VariantID
                                // of 0 with no serials leaves the variants unchanged.
                                if (oOrderPosition.VariantID > 0 && oOrderPosition.SerialNumbersSpecified == false)
                                {
                                    SalesOrderPosVar varSO = new SalesOrderPosVar();
                                    varSO.oMember.Prop("VariantID", oOrderPosition.VariantID);
                                    varSO.oMember.Prop("Quantity", oPos.oMember.cProp("Quantity"));

                                    oPos.gClearVariants();
                                    oPos.Variants.Add(varSO);
                                }

                                // Serial numbers replace the variants with a single variant, using
                                // VariantID (which may be 0) and the position quantity, and
                                // holding every ident group resolved from the SerialNumbers
                                // string.
                                if (oOrderPosition.SerialNumbersSpecified == true)
                                {
                                    oPos.gClearVariants();

                                    System.Collections.Generic.List<int> identGroups = SoapAPITools.glstGetIdentGroupsFromSerialNumbers(oClientInfo, lProductID, oOrderPosition.VariantID, oOrderPosition.SerialNumbers);

                                    SalesOrderPosVar varSO = new SalesOrderPosVar();
                                    varSO.oMember.Prop("VariantID", oOrderPosition.VariantID);
                                    varSO.oMember.Prop("Quantity", oPos.oMember.cProp("Quantity"));

                                    foreach (int id in identGroups)
                                        varSO.SerialNumbers.Add(id);

                                    oPos.Variants.Add(varSO);
                                }
                            }

                            // The position warehouse is taken only if it exists in tdWarehouses;
                            // otherwise the position keeps its warehouse.
                            if (oOrderPosition.WarehouseID > 0 && DataMethods.gbDBExists(oClientInfo, "WarehouseID", "tdWarehouses", "WarehouseID=" + oOrderPosition.WarehouseID.ToString()))
                            {
                                oPos.oMember.Prop("WarehouseID", oOrderPosition.WarehouseID);
                            }

                            if (oOrderPosition.PosCompleted1Specified == true)
                            {
                                oPos.oMember.Prop("PosCompleted1", oOrderPosition.PosCompleted1);
                            }

                            if (oOrderPosition.PosCompletedSpecified == true)
                            {
                                oPos.oMember.Prop("PosCompleted", oOrderPosition.PosCompleted);
                            }

                            if (oOrderPosition.DeliveryDateSpecified == true)
                            {
                                oPos.oMember.Prop("DeliveryDate", oOrderPosition.DeliveryDate);
                            }

                            // The requested number is staged in a temporary property. It is copied
                            // onto PosNumber only after gbRenumberPos and sorting have run, so it
                            // is the last value written.
                            if (oOrderPosition.PosNumberSpecified == true)
                            {
                                oPos.oMember.Prop("Temp_SoapAPI_PosNumber", oOrderPosition.PosNumber);
                                bPositionPositionNumberChange = true;
                            }

                            if (oOrderPosition.ValuationPriceSpecified == true)
                            {
                                oPos.oMember.Prop("ValuationPrice", oOrderPosition.ValuationPrice);
                            }

                            if (oOrderPosition.IsInternalPosSpecified == true)
                            {
                                oPos.oMember.Prop("IsInternalPos", oOrderPosition.IsInternalPos);
                            }

                            // Devices is a semicolon-separated list of device IDs. Only positive
                            // IDs that exist in tdDevices are kept, and the result has a leading
                            // and a trailing semicolon. For "5;9;7" with device 9 missing, the
                            // result is ";5;7;". An empty input or one with no valid IDs stores an
                            // empty string, which clears the devices.
                            if (oOrderPosition.DevicesSpecified == true)
                            {
                                string sDevices = string.Empty;
                                if (oOrderPosition.Devices.Length > 0)
                                {
                                    string[] values = oOrderPosition.Devices.Split(';');
                                    foreach (String s in values)
                                    {
                                        int lDeviceID = DataTypeFunctions.glCInt(s);
                                        if (lDeviceID > 0 && DataMethods.gbDBExists(oClientInfo, "DeviceID", "tdDevices", "DeviceID=" + lDeviceID.ToString()))
                                        {
                                            if (sDevices.Length == 0)
                                            {
                                                sDevices = ";";
                                            }
                                            sDevices = sDevices + lDeviceID.ToString() + ";";
                                        }
                                    }
                                }
                                oPos.oMember.Prop("Devices", sDevices);
                            }

                            // The order is recalculated after every product or free position, so
                            // totals are refreshed once for each such position in the request.
                            SalesOrderMethods.gbRecalcOrder(oClientInfo, oSalesOrder);
                        }
                        else if (oPosType == wfEnumSalesPosTypes.wfSalesPosText || oPosType == wfEnumSalesPosTypes.cgSalesPosTypeTitle)
                        {
                            if (oOrderPosition.Name1.Length > 0) oPos.oMember.Prop("Name1", oOrderPosition.Name1);
                            if (oOrderPosition.PosText.Length > 0) oPos.oMember.Prop("PosText", oOrderPosition.PosText);
                        }
                        else if (oPosType == wfEnumSalesPosTypes.cgSalesPosTypeSumPos)
                        {
                            if (oOrderPosition.Name1.Length > 0) oPos.oMember.Prop("Name1", oOrderPosition.Name1);
                            if (oOrderPosition.PosText.Length > 0) oPos.oMember.Prop("PosText", oOrderPosition.PosText);

                            oPos.oMember.Prop("Discount", oOrderPosition.Discount);
                        }

                        // Index in "Temporäres" Feld schreiben
                        if (oOrderPosition.PosIndexSpecified == true)
                        {
                            oPos.oMember.Prop("Temp_SoapAPI_SortKey", oOrderPosition.PosIndex);
                            bPositionSortKeyChange = true;
                        }
                    }
                    else
                    {
                        // A new coupon (no OrderPosID) is only remembered here. It is added after
                        // the transaction starts, because mbAddCoupon saves the order.
                        if (oOrderPosition.OrderPosID == 0)
                        {
                            oOrderPositionWithoutID = oOrderPosition;
                        }
                        else
                        {
                            // An existing coupon position is found the same way as other positions
                            // (by ReferencePosID for Process), kept by setting PosDeleted to 0,
                            // and may receive a sort key.
                            SalesOrderPos oPos = new SalesOrderPos();

                            if (oOrderMethod != OrderMethod.ProcessSalesOrder)
                            {
                                oPos = goGetPosition(oClientInfo, oSalesOrder, oOrderPosition.OrderPosID);
                            }
                            else
                            {
                                oPos = goGetPosition(oClientInfo, oSalesOrder, oOrderPosition.OrderPosID, true);
                            }

                            if (oOrderPosition.PosIndexSpecified == true)
                            {
                                oPos.oMember.Prop("Temp_SoapAPI_SortKey", oOrderPosition.PosIndex);
                                bPositionSortKeyChange = true;
                            }

                            oPos.oMember.Prop("PosDeleted", 0);
                        }
                    }
                }

                // Position texts follow a language change only on Update and only when the setting
                // is on. Sum positions (type 5) get a translated "Zwischensumme" as Name1. Product
                // and free positions (types below 4) get their product text refreshed in the new
                // language.
                if (oOrder.LanguageSpecified == true && DataMethods.gbDBExists(oClientInfo, "LanguageID", "tdUserLanguages", "LanguageID=" + oOrder.Language.gs2Sql()))
                {
                    if (SoapAPITools.gbGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.RefreshOrderTextsOnLanguageChange))
                    {
                        if (sLanguageBefore != oOrder.Language && oOrderMethod == OrderMethod.UpdateSalesOrder)
                        {
                            foreach (SalesOrderPos oPos in oSalesOrder.Positions)
                            {
                                int iPosType = oPos.oMember.lProp("PosType");
                                if (iPosType == 5)
                                    oPos.oMember.Prop("Name1", Sys.Main.Dictionary.gsTranslate(oClientInfo, "Zwischensumme", oOrder.Language));
                                else if (iPosType < 4) // PosProdukt, PosFree
                                    SalesOrderPosMethods.gbRefreshProductText(oClientInfo, oSalesOrder, oPos, oOrder.Language);
                            }
                        }
                    }
                }

                // All work up to here only changed the in-memory document or read from the
                // database. From here on, every early return and the catch block roll the
                // transaction back.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                // Coupons on positions still marked -1, that is dropped by the request, are reset
                // to unused before saving. A failed reset rolls back and gives code 20.
                if (oOrderMethod == OrderMethod.UpdateSalesOrder && bMainPos == true)
                {
                    foreach (SalesOrderPos oPos in oSalesOrder.Positions)
                    {
                        if (oPos.oMember.lProp("CouponNumberID") > 0 && oPos.oMember.lProp("PosDeleted") == -1)
                        {
                            if (CouponMethods.gbResetCouponUsed(oClientInfo, oPos.oMember.lProp("CouponNumberID")) == false)
                            {
                                oRes.ResponseCode = "ERROR";
                                oRes.ErrCode = "20";
                                oRes.ErrMsg = "Fehler beim zurücksetzen des Gutscheins";
                                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                                return oRes;
                            }
                        }
                    }
                }

                // The remembered coupon is validated and added by mbAddCoupon, which also performs
                // an intermediate save inside this transaction. Its translated message is passed
                // to the caller with code 14.
                if (oOrderPositionWithoutID != null)
                {
                    string sErrMsg = string.Empty;
                    if (mbAddCoupon(oClientInfo, ref oSalesOrder, oOrderPositionWithoutID.CouponNumberID, ref sErrMsg) == false)
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "14";
                        oRes.ErrMsg = sErrMsg;
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }
                }

                // Positions are renumbered first, then sorted by the staged keys, and only then do
                // staged PosNumbers overwrite the computed numbers. Reordering these steps would
                // let a later step overwrite the requested values.
                SalesOrderMethods.gbRenumberPos(oClientInfo, oSalesOrder);

                if (bPositionSortKeyChange == true)
                {
                    SalesOrderMethods.gbSortPos(oClientInfo, oSalesOrder, "Temp_SoapAPI_SortKey");
                }

                if (bPositionPositionNumberChange == true)
                {
                    foreach (SalesOrderPos oPos in oSalesOrder.Positions)
                    {
                        // Only positions that received a staged number are changed; the others
                        // keep the numbers from renumbering.
                        if (oPos.oMember.bPropExists("Temp_SoapAPI_PosNumber"))
                        {
                            oPos.oMember.Prop("PosNumber", oPos.oMember.sProp("Temp_SoapAPI_PosNumber"));
                        }
                    }
                }

                // For a real save, a before-event carrying the SalesOrder is raised, then the
                // order is saved twice: first with false, then with true. A return value of 0 from
                // either save rolls back and reports the order's Message property, with code 9 or
                // 10. The commit happens only after both saves succeed.
                if (oOrder.IsTest == false)
                {
                    DynamicObject oTmp;

                    oTmp = new DynamicObject();
                    oTmp.set_Prop("SalesOrder", oSalesOrder);
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SoapAPI_CreateSalesOrder", "SaveSalesOrder", "", oTmp);

                    if (SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false) == 0)
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "9";
                        oRes.ErrMsg = "Fehler beim Speichern des Beleges: " + oSalesOrder.oMember.sProp("Message");

                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }

                    if (SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true) == 0)
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "10";
                        oRes.ErrMsg = "Fehler beim finalen Speichern des Beleges: " + oSalesOrder.oMember.sProp("Message");

                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }

                    oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

                    // The after-event is raised only after the commit, so its handlers see the
                    // stored order.
                    oTmp = new DynamicObject();
                    oTmp.set_Prop("SalesOrder", oSalesOrder);
                    SysEvents.gbRaiseAfterEventObject(oClientInfo, "SoapAPI_CreateSalesOrder", "SaveSalesOrder", "", oTmp);

                    // Mailing happens after the commit. Codes 13 (customer has no e-mail address)
                    // and 12 (sending failed) therefore come with an order that is already saved,
                    // so an ERROR response here does not mean the order was lost.
                    if (DataTypeFunctions.gbCBool(SoapAPITools.gsGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.OrderMailActive)))
                    {
                        if (string.IsNullOrEmpty(DataMethods.gsGetDBValue(oClientInfo, "EMail", "tdAddresses a INNER JOIN tdCustomers c ON c.AddressID=a.AddressID", "c.CustomerID=" + oSalesOrder.oMember.lProp("CustomerID").ToString())))
                        {
                            oRes.ResponseCode = "ERROR";
                            oRes.ErrCode = "13";
                            oRes.ErrMsg = "Der aktuelle Kunde hat keine Email-Adresse hinterlegt. Die Bestellbestätigung kann nicht versendet werden.";
                        }
                        else
                        {
                            string sOrderPDF = string.Empty;
                            if (oSalesOrder.lOrderID != 0)
                            {
                                int lFormID = 0, lSmartreportID = 0;

                                string sResult;
                                // The print setup returns a semicolon-separated list and only its
                                // first entry is used. An entry starting with "SR" holds a
                                // Smartreport ID after the prefix: Mid from character 3 turns
                                // "SR12" into 12. Any other entry is a form ID, so "7" becomes
                                // form 7. An empty result leaves both IDs at 0.
                                sResult = ToolFunctions.gsGetFormsToPrint(oClientInfo, oSalesOrder.lOrderID.ToString(), "Sales", false, ToolFunctions.wfEnumPrintFormTypes.wfFormTypeConfirmation, true);

                                if (sResult.bIsNotNullOrEmpty())
                                {
                                    string[] arrResult = StringFunctions.Split(sResult, ";");
                                    string sSelectedFormOrSmartreportID = arrResult[0];
                                    if (StringFunctions.Left(sSelectedFormOrSmartreportID, 2) == "SR")
                                    {
                                        lSmartreportID = DataTypeFunctions.glCInt(StringFunctions.Mid(sSelectedFormOrSmartreportID, 3));
                                    }
                                    else
                                    {
                                        lFormID = DataTypeFunctions.glCInt(sSelectedFormOrSmartreportID);
                                    }
                                }

                                int lRet;
                                // A nonzero result from the document creation is passed as a
                                // string to gbSendMail; with 0 the mail is sent with an empty
                                // document reference.
                                lRet = FrontendApp.Print.ToolFunctions.glCreateOrderDocument(oClientInfo, oSalesOrder.lOrderID, lFormID, FrontendApp.Print.ToolFunctions.wfEnumOrderType.wfSalesOrder, true, "", "", "", true, "", lSmartreportID);
                                if (lRet != 0) sOrderPDF = lRet.ToString();
                            }

                            if (oSalesOrder.lOrderID != 0)
                            {
                                if (MailMethods.gbSendMail(oClientInfo, oSalesOrder.lOrderID, sOrderPDF, null) == false)
                                {
                                    oRes.ResponseCode = "ERROR";
                                    oRes.ErrCode = "12";
                                    oRes.ErrMsg = "Fehler beim Versenden der Email";
                                }
                            }
                        }
                    }

                    // The response returns the request's customer and delivery address, including
                    // any IDs resolved above, and the order as re-read from the database, so
                    // generated values such as OrderID and OrderNumber are included.
                    oRes.Customer = oOrder.Customer;
                    oRes.DeliveryAddress = oOrder.DeliveryAddress;

                    string sClause;
                    sClause = "so.OrderID=" + oSalesOrder.lOrderID;
                    var salesOrders = mlstGetSalesOrders(oClientInfo, sClause);
                    if (salesOrders.Count > 0)
                    {
                        oRes.Order = salesOrders.First();
                    }
                }
                else
                {
                    // In test mode nothing is saved. The request object itself is returned with a
                    // record ID from glGetNextRecordID, an order number from gsGetOrderNumber and
                    // the current time as OrderDate, and the transaction is rolled back. This also
                    // undoes an intermediate save made by mbAddCoupon.
                    oRes.ResponseCode = "TEST";

                    oOrder.OrderID = RecordID.glGetNextRecordID(oClientInfo, "tdSalesOrders");
                    oOrder.OrderNumber = SalesOrderMethods2.gsGetOrderNumber(oClientInfo, oSalesOrder);
                    oOrder.OrderDate = DateTime.Now;

                    oRes.Customer = oOrder.Customer;
                    oRes.DeliveryAddress = oOrder.DeliveryAddress;
                    oRes.Order = oOrder;

                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                }
            }
            catch (Exception ex)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "17";
                oRes.ErrMsg = "Fehler beim Speichern der Bestellung";
                // The rollback runs even if the exception happened before the transaction was
                // started.
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - moSaveSalesOrder: " + ex.Message, Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oRes;
        }

        /// <summary>
        /// Returns the first position whose OrderPosID matches, or whose ReferencePosID matches
        /// when bCheckReferencePosID is true. Returns null when none matches. It scans the
        /// positions in memory and does not query the database.
        /// </summary>
        public static SalesOrderPos goGetPosition(ClientInfo oClientInfo, SalesOrder oSalesOrder, int lOrderPosID, bool bCheckReferencePosID = false)
        {
            foreach (SalesOrderPos oPos in oSalesOrder.Positions)
            {
                if (bCheckReferencePosID == false)
                {
                    if (oPos.oMember.lProp("OrderPosID") == lOrderPosID)
                        return oPos;
                }
                else
                {
                    if (oPos.oMember.lProp("ReferencePosID") == lOrderPosID)
                        return oPos;
                }
            }

            return null;
        }

        /// <summary>
        /// Rejects non-positive IDs (code 1) and unknown orders (code 2), then reads the order
        /// through the shared builder. If the builder returns nothing, for example because the
        /// inner join finds no customer, oRes.Order is left as it was.
        /// </summary>
        public static ResponseSalesOrder goGetSalesOrder(ClientInfo oClientInfo, int lOrderID, ResponseSalesOrder oRes)
        {
            if (lOrderID <= 0)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "1";
                oRes.ErrMsg = "Es wurde kein Beleg übergeben";
                return oRes;
            }

            if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdSalesOrders", "OrderID=" + lOrderID.ToString()) == false)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "2";
                oRes.ErrMsg = "Der übergebene Beleg existiert nicht";
                return oRes;
            }

            string sClause;
            sClause = "so.OrderID=" + lOrderID;
            var salesOrders = mlstGetSalesOrders(oClientInfo, sClause);
            if (salesOrders.Count > 0)
            {
                oRes.Order = salesOrders.First();
            }

            return oRes;
        }

        /// <summary>
        /// Filters are combined with AND only when present: a customer by ID, or by number when the
        /// ID is 0, and orders dated on or after dtOrderDate. A null customer plus
        /// DateTime.MinValue gives an empty clause, which returns every order.
        /// </summary>
        public static System.Collections.Generic.List<Order> glstGetSalesOrders(ClientInfo oClientInfo, Customer oCustomer, DateTime dtOrderDate)
        {
            string sClause = string.Empty;
            int lCustomerID = 0;
            if (oCustomer != null)
            {
                lCustomerID = oCustomer.CustomerID;
                if (lCustomerID == 0)
                {
                    lCustomerID = SoapAPITools.glGetCustomerIDFromCustomerNumber(oClientInfo, oCustomer.CustomerNumber);
                }
            }
            if (lCustomerID > 0)
            {
                sClause = DataTools.gsClauseAnd(sClause, "c.CustomerID=" + lCustomerID.ToString());
            }
            if (dtOrderDate > DateTime.MinValue)
            {
                sClause = DataTools.gsClauseAnd(sClause, "OrderDate>=" + DataTools.gsDate2Sql(dtOrderDate));
            }

            return mlstGetSalesOrders(oClientInfo, sClause);
        }

        /// <summary>
        /// Each filter applies only when flagged as specified and positive; OrderNumber applies
        /// when non-empty. A null condition or no usable filter returns every order.
        /// </summary>
        public static System.Collections.Generic.List<Order> glstGetSalesOrders(ClientInfo oClientInfo, SalesOrderCondition oSalesOrderCondition)
        {
            string sClause = string.Empty;

            if (oSalesOrderCondition != null)
            {
                if (oSalesOrderCondition.OrderIDSpecified && oSalesOrderCondition.OrderID > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "so.OrderID=" + oSalesOrderCondition.OrderID.ToString());
                }

                if (oSalesOrderCondition.OrderNumber.Length > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "so.OrderNumber=" + oSalesOrderCondition.OrderNumber.gs2Sql());
                }

                if (oSalesOrderCondition.CustomerIDSpecified && oSalesOrderCondition.CustomerID > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "c.CustomerID=" + oSalesOrderCondition.CustomerID.ToString());
                }

                if (oSalesOrderCondition.OrderDateFromSpecified && oSalesOrderCondition.OrderDateFrom > DateTime.MinValue)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "so.OrderDate>=" + DataTools.gsDate2Sql(oSalesOrderCondition.OrderDateFrom));
                }

                if (oSalesOrderCondition.OrderDateToSpecified && oSalesOrderCondition.OrderDateTo > DateTime.MinValue)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "so.OrderDate<=" + DataTools.gsDate2Sql(oSalesOrderCondition.OrderDateTo));
                }

                if (oSalesOrderCondition.OrderTypeIDSpecified && oSalesOrderCondition.OrderTypeID > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "so.OrderType=" + oSalesOrderCondition.OrderTypeID.ToString());
                }

                if (oSalesOrderCondition.ManualOrderStateIDSpecified && oSalesOrderCondition.ManualOrderStateID > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "so.ManualOrderState=" + oSalesOrderCondition.ManualOrderStateID.ToString());
                }

                if (oSalesOrderCondition.ProjectIDSpecified && oSalesOrderCondition.ProjectID > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "so.ProjectID=" + oSalesOrderCondition.ProjectID.ToString());
                }

                if (oSalesOrderCondition.OpenOrdersSpecified && oSalesOrderCondition.OpenOrders.Length > 0)
                {
                    // OpenOrders accepts "yes", "ja", "-1" or "true" in any case; any other value
                    // adds no filter. The open-orders clause is written for tdSalesOrders and is
                    // rewritten to the "so." alias used by the shared query.
                    if (oSalesOrderCondition.OpenOrders.ToLower() == "yes" || oSalesOrderCondition.OpenOrders.ToLower() == "ja" || oSalesOrderCondition.OpenOrders.ToLower() == "-1" || oSalesOrderCondition.OpenOrders.ToLower() == "true")
                    {
                        sClause = sClause.gsClauseAnd(SalesOrderTools.gsGetOpenOrdersClause(oClientInfo).Replace("tdSalesOrders.", "so."));
                    }
                }
            }

            return mlstGetSalesOrders(oClientInfo, sClause);
        }

        /// <summary>
        /// Checks the order ID (codes 1 and 2), then lists every order returned by
        /// gsGetAllReferenceOrders for it through the shared builder.
        /// </summary>
        public static ResponseSalesOrders glstGetReferenceSalesOrders(ClientInfo oClientInfo, int lOrderID, ResponseSalesOrders oRes)
        {
            if (lOrderID <= 0)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "1";
                oRes.ErrMsg = "Es wurde kein Beleg übergeben";
                return oRes;
            }

            if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdSalesOrders", "OrderID=" + lOrderID.ToString()) == false)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "2";
                oRes.ErrMsg = "Der übergebene Beleg existiert nicht";
                return oRes;
            }

            string sClause;
            sClause = msGetReferenceOrderClause(oClientInfo, lOrderID);
            oRes.Orders = mlstGetSalesOrders(oClientInfo, sClause);

            return oRes;
        }

        /// <summary>
        /// Runs one header query for all orders matching sClause, sorted by date and number. For
        /// each order row it then runs separate queries for positions, variants or serial numbers,
        /// open items and payments, so the number of queries grows with the number of orders
        /// returned. sClause must use the aliases defined here: so, c, sos, sot and so on.
        /// </summary>
        private static System.Collections.Generic.List<Order> mlstGetSalesOrders(ClientInfo oClientInfo, String sClause)
        {
            System.Collections.Generic.List<Order> lstOrders = new System.Collections.Generic.List<Order>();

            bool bCommisionPaymentWithoutCashDiscount;
            bCommisionPaymentWithoutCashDiscount = GeneralProperties.gbGetGeneralProperty(oClientInfo, "CommisionPaymentWithoutCashDiscount");

            bool bMultiSameVariant = SoapAPITools.gbGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.MultipleOrderPosVarOnSamePosActive);

            String sSoAttributeFields = string.Empty;
            var attributeNamesSO = new System.Collections.Generic.List<string>();
            // Attributes of entity 3000 are the order-header attributes and those of entity 3100
            // are the position attributes. Each becomes an Attr_<name> column from the av join.
            // The names are kept so the values can be read back by name.
            Recordset rssoattr = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName", "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName = at.AttributeName", "AttributeEntity=3000", "", "a.AttributeName");
            while (rssoattr.EOF == false)
            {
                sSoAttributeFields += ", Attr_" + rssoattr["AttributeName"].sValue;
                attributeNamesSO.Add(rssoattr["AttributeName"].sValue);
                rssoattr.MoveNext();
            }

            String sSopAttributeFields = string.Empty;
            var attributeNamesSOP = new System.Collections.Generic.List<string>();
            Recordset rssopattr = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName", "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName = at.AttributeName", "AttributeEntity=3100", "", "a.AttributeName");
            while (rssopattr.EOF == false)
            {
                sSopAttributeFields += ", Attr_" + rssopattr["AttributeName"].sValue;
                attributeNamesSOP.Add(rssopattr["AttributeName"].sValue);
                rssopattr.MoveNext();
            }

            String sSelectSalesOrders = string.Empty;
            sSelectSalesOrders += "so.OrderID, so.OrderNumber, so.PriceList, so.CurrUnit,so.BookingDate, so.OrderDate, so.ShipmentCondition, so.DeliveryCondition, so.OrderType, so.OrderTypeInitials, so.OrderTypeDesc, so.ReferenceOrderID," +
                "so.ReferenceOrderNumber, so.ReferenceSign, so.PartDelivery, so.DivisionNr, so.CentralTransactor, so.ManualOpenItemNumber, so.InvoiceTo, so.ReferenceText, so.MemoText, so.ConsignmentWarehouse, so.HeaderText, so.FooterText," +
                " so.OrderCompleted, so.OrderCompleted1, so.UserName, so.DeliveryDate, so.Matchcode, so.Language, so.ProjectID, so.PriceType, so.WeightSum, so.ContactID";

            sSelectSalesOrders += ", sos.StateID, sos.StateDesc ";

            sSelectSalesOrders += ", c.CustomerID, c.CustomerNumber ";

            sSelectSalesOrders += ", so.AddressID, da.AddressNumber as SAAddressNumber ";
            sSelectSalesOrders += ", pa.AddressNumber as PAAddressNumber, soaddress.AddressNumber ";

            sSelectSalesOrders += ", sopay.PaymentCondition ";

            sSelectSalesOrders += ", sot.Fincancials ";

            sSelectSalesOrders += ", so.OrderSum, so.OrderSumGross, so.TaxSum ";

            sSelectSalesOrders += ", so.Name1,so.Name2,so.Street,so.Street2,so.PostalCode,so.City,so.Country,so.ContactName ";
            sSelectSalesOrders += ", so.DeliveryAddressID,soa.SAName1,soa.SAName2,soa.SAStreet,soa.SAStreet2,soa.SAPostalCode,soa.SACity,soa.SACountry,soa.SAContactName ";
            sSelectSalesOrders += ", so.PaymentAddressID ,soa.PAName1,soa.PAName2,soa.PAStreet,soa.PAStreet2,soa.PAPostalCode,soa.PACity,soa.PACountry,soa.PAContactName ";
            sSelectSalesOrders += ", so.CollectiveInvoiceTypeOrder, so.ValutaDate ";

            // Attribute columns are appended only when at least one header attribute exists.
            if (sSoAttributeFields.Length > 0 && sSoAttributeFields.Contains("Attr_"))
            {
                sSelectSalesOrders += sSoAttributeFields;
            }

            // The inner join on tdCustomers means orders without a matching customer row are not
            // returned. The payment join keeps only the row flagged IsDefault=-1, and its
            // condition becomes PaymentConditionID.
            string sFromSalesOrders = string.Empty;
            sFromSalesOrders += "tdSalesOrders so ";
            sFromSalesOrders += "INNER JOIN tdCustomers AS c ON c.CustomerID=so.CustomerID ";
            sFromSalesOrders += "LEFT JOIN tdAttributeValues AS av ON av.EntityID=3000 and av.RecordID=so.OrderID ";
            sFromSalesOrders += "LEFT JOIN tdAddresses AS da ON da.AddressID=so.DeliveryAddressID ";
            sFromSalesOrders += "LEFT JOIN tdAddresses AS pa ON pa.AddressID=so.PaymentAddressID ";
            sFromSalesOrders += "LEFT JOIN tdAddresses AS soaddress ON soaddress.AddressID=so.AddressID ";
            sFromSalesOrders += "LEFT JOIN tdSalesOrderStates AS sos ON sos.StateID=so.ManualOrderState ";
            sFromSalesOrders += "LEFT JOIN tdSalesOrderPayments AS sopay ON so.OrderID=sopay.OrderID AND sopay.IsDefault=-1 ";
            sFromSalesOrders += "LEFT JOIN tdSalesOrderTypes AS sot ON sot.OrderType=so.OrderType ";
            sFromSalesOrders += "LEFT JOIN tdSalesOrderAddresses AS soa ON soa.OrderID = so.OrderID ";

            Recordset rssalesorders = DataMethods.grsGetDBRecordset(oClientInfo, sSelectSalesOrders, sFromSalesOrders, sClause, "", "so.OrderDate, so.OrderNumber");

            while (rssalesorders.EOF == false)
            {
                // The order address comes from the address fields stored on the order itself
                // (so.Name1 and the following columns), not from tdAddresses.
                dorrador.TalsaLor.Base.SoapAPI.DataTypes.Address oAddress = new dorrador.TalsaLor.Base.SoapAPI.DataTypes.Address();
                oAddress.AddressID = rssalesorders["AddressID"].lValue;
                oAddress.AddressNumber = rssalesorders["AddressNumber"].sValue;
                oAddress.Name1 = rssalesorders["Name1"].sValue;
                oAddress.Name1Specified = true;
                oAddress.Name2 = rssalesorders["Name2"].sValue;
                oAddress.Name2Specified = true;
                oAddress.Street = rssalesorders["Street"].sValue;
                oAddress.StreetSpecified = true;
                oAddress.Street2 = rssalesorders["Street2"].sValue;
                oAddress.Street2Specified = true;
                oAddress.PostalCode = rssalesorders["PostalCode"].sValue;
                oAddress.PostalCodeSpecified = true;
                oAddress.City = rssalesorders["City"].sValue;
                oAddress.CitySpecified = true;
                oAddress.Country = rssalesorders["Country"].sValue;
                oAddress.CountrySpecified = true;
                oAddress.ContactName = rssalesorders["ContactName"].sValue;
                oAddress.ContactNameSpecified = true;

                dorrador.TalsaLor.Base.SoapAPI.DataTypes.Address oDeliveryAddress;
                // When the order has no separate delivery or payment address (ID null or 0), the
                // Order gets the very same Address object as OrderAddress, so all three properties
                // point to one instance.
                if (rssalesorders["DeliveryAddressID"] == null || rssalesorders["DeliveryAddressID"].lValue == 0)
                {
                    oDeliveryAddress = oAddress;
                }
                else
                {
                    oDeliveryAddress = new dorrador.TalsaLor.Base.SoapAPI.DataTypes.Address();
                    oDeliveryAddress.AddressID = rssalesorders["DeliveryAddressID"].lValue;
                    oDeliveryAddress.AddressNumber = rssalesorders["SAAddressNumber"].sValue;
                    oDeliveryAddress.Name1 = rssalesorders["SAName1"].sValue;
                    oDeliveryAddress.Name1Specified = true;
                    oDeliveryAddress.Name2 = rssalesorders["SAName2"].sValue;
                    oDeliveryAddress.Name2Specified = true;
                    oDeliveryAddress.Street = rssalesorders["SAStreet"].sValue;
                    oDeliveryAddress.StreetSpecified = true;
                    oDeliveryAddress.Street2 = rssalesorders["SAStreet2"].sValue;
                    oDeliveryAddress.Street2Specified = true;
                    oDeliveryAddress.PostalCode = rssalesorders["SAPostalCode"].sValue;
                    oDeliveryAddress.PostalCodeSpecified = true;
                    oDeliveryAddress.City = rssalesorders["SACity"].sValue;
                    oDeliveryAddress.CitySpecified = true;
                    oDeliveryAddress.Country = rssalesorders["SACountry"].sValue;
                    oDeliveryAddress.CountrySpecified = true;
                    oDeliveryAddress.ContactName = rssalesorders["SAContactName"].sValue;
                    oDeliveryAddress.ContactNameSpecified = true;
                }

                dorrador.TalsaLor.Base.SoapAPI.DataTypes.Address oPaymentAddress;
                if (rssalesorders["PaymentAddressID"] == null || rssalesorders["PaymentAddressID"].lValue == 0)
                {
                    oPaymentAddress = oAddress;
                }
                else
                {
                    oPaymentAddress = new dorrador.TalsaLor.Base.SoapAPI.DataTypes.Address();
                    oPaymentAddress.AddressID = rssalesorders["PaymentAddressID"].lValue;
                    oPaymentAddress.Name1 = rssalesorders["PAName1"].sValue;
                    oPaymentAddress.Name1Specified = true;
                    oPaymentAddress.Name2 = rssalesorders["PAName2"].sValue;
                    oPaymentAddress.Name2Specified = true;
                    oPaymentAddress.Street = rssalesorders["PAStreet"].sValue;
                    oPaymentAddress.StreetSpecified = true;
                    oPaymentAddress.Street2 = rssalesorders["PAStreet2"].sValue;
                    oPaymentAddress.Street2Specified = true;
                    oPaymentAddress.PostalCode = rssalesorders["PAPostalCode"].sValue;
                    oPaymentAddress.PostalCodeSpecified = true;
                    oPaymentAddress.City = rssalesorders["PACity"].sValue;
                    oPaymentAddress.CitySpecified = true;
                    oPaymentAddress.Country = rssalesorders["PACountry"].sValue;
                    oPaymentAddress.CountrySpecified = true;
                    oPaymentAddress.ContactName = rssalesorders["PAContactName"].sValue;
                    oPaymentAddress.ContactNameSpecified = true;
                }

                // Boolean and date fields also get their *Specified flags set, so they are emitted
                // even when false or empty.
                Order oOrder = new Order();
                oOrder.OrderID = rssalesorders["OrderID"].lValue;
                oOrder.OrderNumber = rssalesorders["OrderNumber"].sValue;
                oOrder.PriceList = rssalesorders["PriceList"].lValue;
                oOrder.ShipmentCondition = rssalesorders["ShipmentCondition"].sValue;
                oOrder.DeliveryCondition = rssalesorders["DeliveryCondition"].sValue;
                oOrder.PaymentConditionID = rssalesorders["PaymentCondition"].lValue;
                oOrder.CurrUnit = rssalesorders["CurrUnit"].sValue;
                oOrder.BookingDate = rssalesorders["BookingDate"].dtValue;
                oOrder.OrderDate = rssalesorders["OrderDate"].dtValue;
                oOrder.OrderTypeID = rssalesorders["OrderType"].lValue;
                oOrder.OrderTypeInitials = rssalesorders["OrderTypeInitials"].sValue;
                oOrder.OrderTypeDesc = rssalesorders["OrderTypeDesc"].sValue;
                oOrder.ManualOrderStateID = rssalesorders["StateID"].lValue;
                oOrder.ManualOrderStateDesc = rssalesorders["StateDesc"].sValue;
                oOrder.ReferenceOrderID = rssalesorders["ReferenceOrderID"].lValue;
                oOrder.ReferenceOrderNumber = rssalesorders["ReferenceOrderNumber"].sValue;
                oOrder.ReferenceSign = rssalesorders["ReferenceSign"].sValue;
                oOrder.PartDelivery = rssalesorders["PartDelivery"].bValue;
                oOrder.DivisionNr = rssalesorders["DivisionNr"].lValue;
                oOrder.CentralTransactorID = rssalesorders["CentralTransactor"].lValue;
                oOrder.ManualOpenItemNumber = rssalesorders["ManualOpenItemNumber"].sValue;
                oOrder.InvoiceTo = rssalesorders["InvoiceTo"].lValue;
                oOrder.ReferenceText = rssalesorders["ReferenceText"].sValue;
                oOrder.MemoText = rssalesorders["MemoText"].sValue;
                oOrder.WarehouseID = rssalesorders["ConsignmentWarehouse"].lValue;
                oOrder.HeaderText = rssalesorders["HeaderText"].sValue;
                oOrder.FooterText = rssalesorders["FooterText"].sValue;
                oOrder.OrderCompleted = rssalesorders["OrderCompleted"].bValue;
                oOrder.OrderCompleted1 = rssalesorders["OrderCompleted1"].bValue;
                oOrder.OrderCompletedSpecified = true;
                oOrder.OrderCompleted1Specified = true;
                oOrder.UserInitials = rssalesorders["UserName"].sValue;
                oOrder.DeliveryDate = rssalesorders["DeliveryDate"].dtValue;
                oOrder.DeliveryDateSpecified = true;
                oOrder.Matchcode = rssalesorders["Matchcode"].sValue;
                oOrder.Language = rssalesorders["Language"].sValue;
                oOrder.ProjectID = rssalesorders["ProjectID"].lValue;
                oOrder.OrderSum = rssalesorders["OrderSum"].cValue;
                oOrder.OrderSumGross = rssalesorders["OrderSumGross"].cValue;
                oOrder.TaxSum = rssalesorders["TaxSum"].cValue;
                oOrder.PriceType = (dorrador.TalsaLor.Base.SoapAPI.DataTypes.PublicEnums.wfEnumPriceType)rssalesorders["PriceType"].lValue;
                oOrder.Customer = new dorrador.TalsaLor.Base.SoapAPI.DataTypes.Customer();
                oOrder.Customer.CustomerID = rssalesorders["CustomerID"].lValue;
                oOrder.Customer.CustomerNumber = rssalesorders["CustomerNumber"].sValue;
                oOrder.OrderAddress = oAddress;
                oOrder.DeliveryAddress = oDeliveryAddress;
                oOrder.PaymentAddress = oPaymentAddress;
                oOrder.WeightSum = rssalesorders["WeightSum"].cValue;
                oOrder.CollectiveInvoiceTypeOrder = rssalesorders["CollectiveInvoiceTypeOrder"].sValue;
                oOrder.ContactID = rssalesorders["ContactID"].lValue;
                oOrder.ValutaDate = rssalesorders["ValutaDate"].dtValue;

                oOrder.OrderPdfUrl = gsGetOrderPdfUrl(oClientInfo, oOrder);

                // Auftragspositionen holen
                String sSopSelectOrderPos = string.Empty;
                // Positions are read per order. Their attribute columns come from the entity 3100
                // join, and the quantity source depends on the variant mode.
                sSopSelectOrderPos += "sop.OrderPosID, p.ProductID, p.ProductNumber, sop.Price, sop.PriceS, sop.Discount, sop.DiscountS, sop.TaxKey, sop.CouponNumberID, sop.TaxKey, sop.PosType, sop.Name1, sop.Name2, sop.WarehouseID, sop.PosCompleted, sop.PosCompleted1, sop.PosText, sop.DeliveryDate, sop.Devices, sop.PosNumber, sop.PosIndex, sop.ValuationPrice, sop.IsInternalPos, sop.HasVariants, sop.HasMainVariants, sop.HasSerialNumbers";
                if (sSopAttributeFields.Length > 0 && sSopAttributeFields.Contains("Attr_"))
                {
                    sSopSelectOrderPos += sSopAttributeFields;
                }

                // In single-variant mode the variant table is joined: the variant's quantity is
                // used when present, otherwise the position's, and VariantID comes from the same
                // join. In list mode the position quantity is used and variants are read
                // separately below.
                if (bMultiSameVariant == false)
                {
                    sSopSelectOrderPos += ", COALESCE(sopv.Quantity, sop.Quantity) As Quantity, sopv.VariantID";
                }
                else
                {
                    sSopSelectOrderPos += ", sop.Quantity";
                }

                string sSopFromOrderPos = string.Empty;

                sSopFromOrderPos = "tdSalesOrderPos sop " +
                    "LEFT JOIN tdProducts p " +
                    "ON p.ProductID=sop.ProductID " +
                    "LEFT JOIN tdAttributeValues av " +
                    "ON av.EntityID=3100 and av.RecordID=sop.OrderPosID";

                if (bMultiSameVariant == false)
                {
                    sSopFromOrderPos += " LEFT JOIN tdSalesOrderPosVariants sopv ON sopv.OrderPosID=sop.OrderPosID";
                }

                Recordset rssalesorderpos = DataMethods.grsGetDBRecordset(oClientInfo, sSopSelectOrderPos, sSopFromOrderPos, "sop.OrderID=" + rssalesorders["OrderID"].lValue.ToString());

                while (rssalesorderpos.EOF == false)
                {
                    dorrador.TalsaLor.Base.SoapAPI.DataTypes.OrderPosition oOrderPos = new dorrador.TalsaLor.Base.SoapAPI.DataTypes.OrderPosition();

                    oOrderPos.OrderPosID = rssalesorderpos["OrderPosID"].lValue;
                    oOrderPos.ProductID = rssalesorderpos["ProductID"].lValue;
                    oOrderPos.ProductNumber = rssalesorderpos["ProductNumber"].sValue;
                    oOrderPos.Price = rssalesorderpos["Price"].cValue;
                    oOrderPos.Quantity = rssalesorderpos["Quantity"].cValue;
                    oOrderPos.PriceS = rssalesorderpos["PriceS"].cValue;
                    oOrderPos.Discount = rssalesorderpos["Discount"].cValue;
                    oOrderPos.DiscountS = rssalesorderpos["DiscountS"].cValue;
                    oOrderPos.CouponNumberID = rssalesorderpos["CouponNumberID"].lValue;
                    oOrderPos.TaxKey = rssalesorderpos["TaxKey"].lValue;
                    oOrderPos.PosType = rssalesorderpos["PosType"].lValue;
                    oOrderPos.PosIndex = rssalesorderpos["PosIndex"].lValue;
                    oOrderPos.PosNumber = rssalesorderpos["PosNumber"].sValue;
                    oOrderPos.Name1 = rssalesorderpos["Name1"].sValue;
                    oOrderPos.Name2 = rssalesorderpos["Name2"].sValue;
                    oOrderPos.WarehouseID = rssalesorderpos["WarehouseID"].lValue;
                    oOrderPos.PosCompleted = rssalesorderpos["PosCompleted"].bValue;
                    oOrderPos.PosCompleted1 = rssalesorderpos["PosCompleted1"].bValue;
                    oOrderPos.PosCompletedSpecified = true;
                    oOrderPos.PosCompleted1Specified = true;
                    oOrderPos.PosText = rssalesorderpos["PosText"].sValue;
                    oOrderPos.DeliveryDate = rssalesorderpos["DeliveryDate"].dtValue;
                    oOrderPos.DeliveryDateSpecified = true;
                    oOrderPos.Devices = rssalesorderpos["Devices"].sValue;
                    oOrderPos.ValuationPrice = rssalesorderpos["ValuationPrice"].cValue;
                    oOrderPos.IsInternalPos = rssalesorderpos["IsInternalPos"].bValue;
                    oOrderPos.OrderPositionVariantsSpecified = true;
                    // Only attributes with a non-empty value are added to the position.
                    if (attributeNamesSOP.Count > 0)
                    {
                        foreach (string attributeName in attributeNamesSOP)
                        {
                            string attributeValue = rssalesorderpos["Attr_" + attributeName].sValue;
                            if (attributeValue.Length > 0)
                            {
                                oOrderPos.Attributes.Add(new dorrador.TalsaLor.Base.SoapAPI.DataTypes.Attribute(attributeName, attributeValue));
                            }
                        }
                    }

                    // Variant and serial number queries run only for positions flagged as having
                    // variants, main variants or serial numbers.
                    if (rssalesorderpos["HasVariants"].bValue == true || rssalesorderpos["HasMainVariants"].bValue == true || rssalesorderpos["HasSerialNumbers"].bValue == true)
                    {
                        if (bMultiSameVariant == true)
                        {
                            // In list mode each variant row fills a variant object through gbInit.
                            // Its serial numbers are queried per variant, matching both the
                            // position and the VariantID.
                            Recordset rssalesorderposvariants = DataMethods.grsGetDBRecordset(oClientInfo, "sopv.VariantID, sopv.Quantity, sopv.BaseQuantity, sopv.VariantWeight", "tdSalesOrderPosVariants sopv", "sopv.OrderPosID=" + rssalesorderpos["OrderPosID"].lValue.ToString());
                            while (rssalesorderposvariants.EOF == false)
                            {
                                var oOrderPosVar = new dorrador.TalsaLor.Base.SoapAPI.DataTypes.OrderPositionVariant();
                                SoapAPITools.gbInit(oOrderPosVar.oDyn, rssalesorderposvariants);

                                if (rssalesorderpos["HasSerialNumbers"].bValue == true)
                                {
                                    Recordset rssalesorderposserialnumbers = DataMethods.grsGetDBRecordset(oClientInfo, "sopsn.IdentGroup, sn.SerialNumber", "tdSalesOrderPos sop " +
                                                        " INNER JOIN tdSalesOrderPosSerialNumbers sopsn " +
                                                        "ON sop.OrderPosID=sopsn.OrderPosID " +
                                                        " INNER JOIN tdSerialNumbers sn " +
                                                        "ON sopsn.IdentGroup=sn.IdentGroup AND sop.ProductID=sn.ProductID ",
                                                       "sop.OrderPosID=" + rssalesorderpos["OrderPosID"].lValue.ToString() + " AND sopsn.VariantID=" + rssalesorderposvariants["VariantID"].lValue.ToString());
                                    while (rssalesorderposserialnumbers.EOF == false)
                                    {
                                        var oOrderPosSerialNumber = new dorrador.TalsaLor.Base.SoapAPI.DataTypes.OrderPositionSerialNumber();
                                        SoapAPITools.gbInit(oOrderPosSerialNumber.oDyn, rssalesorderposserialnumbers);
                                        oOrderPosVar.OrderPositionSerialNumbers.Add(oOrderPosSerialNumber);

                                        rssalesorderposserialnumbers.MoveNext();
                                    }
                                }

                                oOrderPos.OrderPositionVariants.Add(oOrderPosVar);
                                rssalesorderposvariants.MoveNext();
                            }
                        }
                        else
                        {
                            oOrderPos.VariantID = rssalesorderpos["VariantID"].lValue;
                            if (rssalesorderpos["HasSerialNumbers"].bValue == true)
                            {
                                // In single mode all serial numbers of the position are joined
                                // into one comma-separated string; for example, "A1" and "A2"
                                // become "A1,A2".
                                Recordset rssalesorderposserialnumbers = DataMethods.grsGetDBRecordset(oClientInfo, "sn.SerialNumber", "tdSalesOrderPos sop " +
                                                    " INNER JOIN tdSalesOrderPosSerialNumbers sopsn " +
                                                    "ON sop.OrderPosID=sopsn.OrderPosID " +
                                                    " INNER JOIN tdSerialNumbers sn " +
                                                    "ON sopsn.IdentGroup=sn.IdentGroup AND sop.ProductID=sn.ProductID ",
                                                   "sop.OrderPosID=" + rssalesorderpos["OrderPosID"].lValue.ToString());
                                while (rssalesorderposserialnumbers.EOF == false)
                                {
                                    if (oOrderPos.SerialNumbers.Length > 0)
                                    {
                                        oOrderPos.SerialNumbers += ",";
                                    }
                                    oOrderPos.SerialNumbers += rssalesorderposserialnumbers["SerialNumber"].sValue;
                                    rssalesorderposserialnumbers.MoveNext();
                                }
                            }
                        }
                    }

                    oOrder.OrderPositions.Add(oOrderPos);

                    rssalesorderpos.MoveNext();
                }

                // Attribute setzen
                if (attributeNamesSO.Count > 0)
                {
                    foreach (string attributeName in attributeNamesSO)
                    {
                        string attributeValue = rssalesorders["Attr_" + attributeName].sValue;
                        if (attributeValue.Length > 0)
                        {
                            oOrder.Attributes.Add(new dorrador.TalsaLor.Base.SoapAPI.DataTypes.Attribute(attributeName, attributeValue));
                        }
                    }
                }

                // Payment completeness is computed only for order types whose Fincancials value is
                // negative; all others report false. PaidValue is a percentage, and only exactly
                // 100 counts as complete. Example: invoiced 200, paid 190, cash discount 10.
                // Without CommisionPaymentWithoutCashDiscount this gives (190+10)*100/200 = 100,
                // so the order is complete. With that property it gives 190*100/200 = 95, so it is
                // not. Nothing invoiced always counts as 100, and in the second formula a
                // completed open item counts as 100 too.
                bool bIsPaymentComplete = false;
                if (rssalesorders["Fincancials"].lValue < 0)
                {
                    string sMax = string.Empty;
                    if (bCommisionPaymentWithoutCashDiscount)
                    {
                        sMax = "CASE WHEN oidm.SumInvoiced=0 THEN 100 " +
                                     "ELSE oidm.SumPayed * 100 / oidm.SumInvoiced END AS PaidValue ";
                    }
                    else
                    {
                        sMax = "CASE WHEN oidm.SumInvoiced=0 THEN 100 " +
                                     "WHEN oidm.Completed<>0 THEN 100 " +
                                     "ELSE (oidm.SumPayed+oidm.SumCashDiscount) * 100 / oidm.SumInvoiced END AS PaidValue ";
                    }

                    decimal val = DataMethods.gcGetDBValue(oClientInfo, sMax,
                        "tdOpenItemsDebtMain oidm " +
                        " INNER JOIN tdOpenItemsDebtSub oids " +
                        "ON oids.OpenItemID=oidm.OpenItemID " +
                        " INNER JOIN tdSalesOrders so " +
                        "ON (oidm.CustomerID=so.CustomerID OR oidm.CustomerID=so.InvoiceTo) " +
                        "AND oids.DocumentNr=so.OrderNumber ",
                      "oidm.CustomerID=" + oOrder.Customer.CustomerID.ToString() + " AND oids.DocumentNr=" + oOrder.OrderNumber.gs2Sql());

                    if (val == 100)
                    {
                        bIsPaymentComplete = true;
                    }
                }
                oOrder.IsPaymentComplete = bIsPaymentComplete;

                // Auftragszahlungsbedingungen holen
                Recordset rssalesorderpayments = DataMethods.grsGetDBRecordset(oClientInfo, "sop.PaymentID, sop.PaymentCondition, sop.IsDefault, sop.PaymentSum", "tdSalesOrderPayments sop", "sop.OrderID=" + rssalesorders["OrderID"].lValue.ToString());

                while (rssalesorderpayments.EOF == false)
                {
                    dorrador.TalsaLor.Base.SoapAPI.DataTypes.OrderPayment oOrderPayment = new dorrador.TalsaLor.Base.SoapAPI.DataTypes.OrderPayment();

                    oOrderPayment.oDyn.gbInit(rssalesorderpayments);

                    oOrder.OrderPayments.Add(oOrderPayment);

                    rssalesorderpayments.MoveNext();
                }

                // Verarbeitungspause?!?
                SoapAPITools.gProcessDelay(oClientInfo);

                lstOrders.Add(oOrder);

                rssalesorders.MoveNext();
            }

            return lstOrders;
        }

        /// <summary>
        /// Deletes an order unless a check fails: the ID must be positive (code 1), the order must
        /// exist (code 2), and no other order may name it as ReferenceOrderID (code 3). This method
        /// opens no transaction of its own.
        /// </summary>
        public static ResponseDeleteSalesOrder goDeleteSalesOrder(ClientInfo oClientInfo, int lOrderID, ResponseDeleteSalesOrder oRes)
        {
            try
            {
                if (lOrderID <= 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "1";
                    oRes.ErrMsg = "Es wurde kein Beleg übergeben";
                    return oRes;
                }

                if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdSalesOrders", "OrderID=" + lOrderID.ToString()) == false)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "2";
                    oRes.ErrMsg = "Der übergebene Beleg existiert nicht";
                    return oRes;
                }

                if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdSalesOrders", "ReferenceOrderID=" + lOrderID.ToString()) == true)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "3";
                    oRes.ErrMsg = "Der Beleg konnte nicht gelöscht werden, da Nachfolgebelege existieren";
                    return oRes;
                }

                if (SalesOrderMethodsT.gbDeleteSalesOrder(oClientInfo, lOrderID) == false)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "4";
                    oRes.ErrMsg = "Fehler beim Löschen des Belegs";
                }
            }
            catch (Exception ex)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "5";
                oRes.ErrMsg = "Fehler beim Löschen des Belegs";
                oClientInfo.LogSysEvent("SoapAPI - goDeleteSalesOrder: " + ex.Message, Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oRes;
        }

        /// <summary>
        /// Validates a coupon number record (lNumberID) for the order's customer and appends it as
        /// a negatively priced product position. Along the way it saves the order once and marks
        /// the number as used, so callers run it inside a transaction. It returns false with a
        /// translated message in sErrorMsg; the order is passed by ref.
        /// </summary>
        public static bool mbAddCoupon(ClientInfo oClientInfo, ref SalesOrder oOrder, int lNumberID, ref string sErrorMsg)
        {
            CouponMethods.wfSalesCouponErrors iRet;

            int lAddressID;
            // The coupon is checked against the address that belongs to the order's
            // CustomerNumber.
            lAddressID = SoapAPITools.glGetAddressIDFromCustomerNumber(oClientInfo, oOrder.oMember.sProp("CustomerNumber"));

            string sCouponNumber;
            sCouponNumber = DataMethods.gsGetDBValue(oClientInfo, "CouponNumber", "tdCouponNumbers", "NumberID=" + lNumberID.ToString());

            iRet = CouponMethods.glCheckCoupon(oClientInfo, sCouponNumber, lAddressID);
            if (iRet != CouponMethods.wfSalesCouponErrors.wfCouponOk)
            {
                // Expired and consumed coupons get specific messages; any other non-OK result is
                // reported as an invalid coupon.
                switch (iRet)
                {
                    case CouponMethods.wfSalesCouponErrors.wfCouponExpired:
                        sErrorMsg = Dictionary.gsTranslate(oClientInfo, "Der Gutschein ist abgelaufen");
                        return false;

                    case CouponMethods.wfSalesCouponErrors.wfCouponConsumed:
                        sErrorMsg = Dictionary.gsTranslate(oClientInfo, "Der Gutschein wurde bereits verwendet");
                        return false;

                    default:
                        sErrorMsg = Dictionary.gsTranslate(oClientInfo, "Der Gutschein ist ungültig");
                        return false;
                }
            }

            if (lNumberID == 0)
            {
                sErrorMsg = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der Gutscheinnummer");
                return false;
            }

            // Daten holen, für Berechnung
            int lCouponID = CouponMethods.glGetCouponID(oClientInfo, lNumberID);
            if (lCouponID == 0)
            {
                sErrorMsg = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Gutscheins");
                return false;
            }

            int lProductID = CouponMethods.glGetProductID(oClientInfo, lCouponID);
            if (lProductID == 0)
            {
                sErrorMsg = Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Artikels für den Gutschein");
                return false;
            }

            // Prüfen auf MinimumBestellwert am Gutschein
            decimal MinPosSum = DataMethods.gcGetDBValue(oClientInfo, "MinPosSum", "tdCoupons", "CouponID=" + lCouponID.ToString());
            // A MinPosSum of 0 means no minimum order value. Otherwise the minimum is converted
            // from the coupon's currency into the order's currency at today's rate before it is
            // compared.
            if (MinPosSum != 0)
            {
                string sCouponCurrUnit;
                sCouponCurrUnit = DataMethods.gsGetDBValue(oClientInfo, "CurrUnit", "tdCoupons", "CouponID=" + lCouponID.ToString());

                string sCurrUnit;
                sCurrUnit = oOrder.oMember.sProp("CurrUnit");


                MinPosSum = Currencies.gcCurrConvert(oClientInfo, MinPosSum, DateTime.Today, sCouponCurrUnit, 0, sCurrUnit, 0);

                bool bPriceTypeIsGross;
                // bPriceTypeIsGross is true when the coupon's PriceType is false. In that case the
                // comparison base is OrderSumGross minus TaxSum; otherwise it is OrderSumGross.
                // Example: gross 119, tax 19, minimum 100 gives a base of 100, which is not below
                // 100 and passes. The other branch would compare 119.
                bPriceTypeIsGross = DataMethods.gbGetDBValue(oClientInfo, "PriceType", "tdCoupons", "CouponID=" + lCouponID.ToString()) == false;

                decimal consideredOrderBaseSum;
                if (bPriceTypeIsGross == true)
                {
                    // Brutto
                    consideredOrderBaseSum = oOrder.oMember.cProp("OrderSumGross") - oOrder.oMember.cProp("TaxSum");
                }
                else
                {
                    consideredOrderBaseSum = oOrder.oMember.cProp("OrderSumGross");
                }

                if (consideredOrderBaseSum < MinPosSum)
                {
                    // $1 is replaced by the minimum, formatted with 2 decimals, and $2 by the
                    // order's currency.
                    var sErrMsg = Dictionary.gsTranslate(oClientInfo, "Der Mindestbestellwert von $1 $2 für diesen Gutschein wurde nicht erreicht.");
                    sErrMsg = StringFunctions.Replace(sErrMsg, "$1", DataTypeFunctions.gsFormatNumber(MinPosSum, 2), true);
                    sErrMsg = StringFunctions.Replace(sErrMsg, "$2", sCurrUnit, true);
                    sErrorMsg = sErrMsg;

                    return false;
                }
            }

            // Auftrag speichern
            if (SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oOrder, false) == 0)
            {
                sErrorMsg = Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern des Beleges");
                return false;
            }

            // Position anlegen
            SalesOrderPos oPos;
            oPos = new SalesOrderPos();
            // lNumberID is replaced by the value returned from glSetCouponUsed, and that returned
            // value is what the price calculation and the position's CouponNumberID use.
            lNumberID = CouponMethods.glSetCouponUsed(oClientInfo, lNumberID, lAddressID);

            oPos.gbNew(oClientInfo, wfEnumSalesPosTypes.wfSalesPosProduct);

            // The coupon position takes the coupon's product, with false as the last argument,
            // unlike the request positions, and its tax key.
            SalesOrderPosMethods.gbSetProduct(oClientInfo, oOrder, oPos, lProductID, false);

            // Gutschein wird mit dem Steuerschlüssel des Artikels, an der Position gebucht
            int lTaxKeyIn;
            lTaxKeyIn = oPos.oMember.lProp("TaxKey");

            decimal cNewCouponPrice;
            // The coupon value is computed from the order's net OrderSum, the inverted PriceType
            // flag, the product's tax key and the order's currency. It is stored negated, so a
            // value of 10 becomes a price of -10 and reduces the order total. PriceDecimals is set
            // to -1.
            cNewCouponPrice = CouponMethods.gcGetCouponPrice(oClientInfo, lNumberID, oOrder.oMember.cProp("OrderSum"), !oOrder.oMember.bProp("PriceType"), lTaxKeyIn, oOrder.oMember.sProp("CurrUnit"));

            oPos.oMember.Prop("Price", -cNewCouponPrice);

            oPos.oMember.Prop("PosText", sCouponNumber);
            oPos.oMember.Prop("CouponNumberID", lNumberID);
            oPos.oMember.Prop("PriceDecimals", -1);

            oOrder.Positions.bAdd(oPos);

            return true;
        }

        /// <summary>
        /// Lists coupons with their numbers. A coupon number takes precedence over lCouponID and
        /// also restricts the numbers listed to that one. If the number matches no coupon, or
        /// neither argument is given, no filter is set and every coupon with all its numbers is
        /// returned.
        /// </summary>
        public static System.Collections.Generic.List<dorrador.TalsaLor.Base.SoapAPI.DataTypes.Coupon> glstGetCoupons(ClientInfo oClientInfo, int lCouponID, string sCouponNumber)
        {
            System.Collections.Generic.List<dorrador.TalsaLor.Base.SoapAPI.DataTypes.Coupon> lstCoupons = new System.Collections.Generic.List<dorrador.TalsaLor.Base.SoapAPI.DataTypes.Coupon>();

            String sCouponClause = string.Empty;

            String sCouponNumberClause = string.Empty;

            if (sCouponNumber.Length > 0)
            {
                int lLoadCouponID;

                lLoadCouponID = DataMethods.glGetDBValue(oClientInfo, "CouponID", "tdCouponNumbers cn", "CouponNumber=" + DataTools.gsStr2Sql(sCouponNumber));
                if (lLoadCouponID != 0)
                {
                    sCouponClause = "c.CouponID=" + lLoadCouponID.ToString();
                    sCouponNumberClause = "cn.CouponNumber=" + DataTools.gsStr2Sql(sCouponNumber);
                }
            }
            else if (lCouponID != 0)
            {
                sCouponClause = "c.CouponID=" + lCouponID.ToString();
            }

            Recordset rscoupons = DataMethods.grsGetDBRecordset(oClientInfo, "c.CouponID, c.CouponDesc, c.ProductID, c.InActive, c.ValidFrom, c.ValidTo, c.CouponValue, c.CurrUnit, c.PriceType, c.CalcMode, c.MultiUse, c.MinPosSum", "tdCoupons c", sCouponClause);

            while (rscoupons.EOF == false)
            {
                dorrador.TalsaLor.Base.SoapAPI.DataTypes.Coupon oCoupon = new dorrador.TalsaLor.Base.SoapAPI.DataTypes.Coupon();

                oCoupon.CouponID = rscoupons["CouponID"].lValue;
                oCoupon.CouponDesc = rscoupons["CouponDesc"].sValue;
                oCoupon.ProductID = rscoupons["ProductID"].lValue;
                oCoupon.InActive = rscoupons["InActive"].bValue;
                oCoupon.ValidFrom = rscoupons["ValidFrom"].dtValue;
                oCoupon.ValidTo = rscoupons["ValidTo"].dtValue;
                oCoupon.CouponValue = rscoupons["CouponValue"].cValue;
                oCoupon.CurrUnit = rscoupons["CurrUnit"].sValue;
                oCoupon.PriceType = rscoupons["PriceType"].lValue;
                oCoupon.CalcMode = rscoupons["CalcMode"].lValue;
                oCoupon.MultiUse = rscoupons["MultiUse"].lValue;
                oCoupon.MinPosSum = rscoupons["MinPosSum"].cValue;

                string sClause;
                sClause = sCouponNumberClause;
                // Each coupon's numbers are filtered by its CouponID, combined with the number
                // filter when a coupon number was passed.
                sClause = DataTools.gsClauseAnd(sClause, "cn.CouponID=" + rscoupons["CouponID"].lValue.ToString());

                Recordset rscouponnumbers = DataMethods.grsGetDBRecordset(oClientInfo, "cn.NumberID, cn.CouponNumber, cn.CouponUsed, cn.UseDate, cn.AddressID", "tdCouponNumbers cn", sClause);

                while (rscouponnumbers.EOF == false)
                {
                    dorrador.TalsaLor.Base.SoapAPI.DataTypes.CouponNumber oCouponnumber = new dorrador.TalsaLor.Base.SoapAPI.DataTypes.CouponNumber();

                    oCouponnumber.NumberID = rscouponnumbers["NumberID"].lValue;
                    oCouponnumber.CouponNr = rscouponnumbers["CouponNumber"].sValue;
                    oCouponnumber.CouponUsed = rscouponnumbers["CouponUsed"].bValue;
                    oCouponnumber.UseDate = rscouponnumbers["UseDate"].dtValue;
                    oCouponnumber.AddressID = rscouponnumbers["AddressID"].lValue;

                    oCoupon.CouponNumbers.Add(oCouponnumber);

                    rscouponnumbers.MoveNext();
                }

                lstCoupons.Add(oCoupon);

                rscoupons.MoveNext();
            }

            return lstCoupons;
        }

        public static string gsGetOrderPdfUrl(ClientInfo oClientInfo, Order oSalesOrder)
        {
            return "";
        }

        /// <summary>
        /// Returns a PDF of the order. When neither a form nor a Smartreport is given, the form is
        /// chosen from the print setup, trying the order form first, then the confirmation, then
        /// the invoice. Errors are reported only through ErrMsg, never ResponseCode. The PDF stays
        /// null when no OrderID was given, no form could be found, or an exception occurred.
        /// </summary>
        public static ResponseSalesOrderPDF gabGetOrderPDF(ClientInfo oClientInfo, int lOrderID, int lFormID, int lSmartReportID)
        {
            var p_SalesOrderPDF = new SalesOrderPDF();
            var p_Response = new ResponseSalesOrderPDF();
            byte[] bytPDF = null;

            try
            {
                if (lOrderID > 0)
                {
                    if (lFormID.Equals(0) && lSmartReportID.Equals(0))
                    {
                        string sResult;
                        sResult = ToolFunctions.gsGetFormsToPrint(oClientInfo, lOrderID.ToString(), "SalesOrders", false, ToolFunctions.wfEnumPrintFormTypes.wfFormTypeOrderForm, true);

                        if (sResult == "")
                        {
                            sResult = ToolFunctions.gsGetFormsToPrint(oClientInfo, lOrderID.ToString(), "SalesOrders", false, ToolFunctions.wfEnumPrintFormTypes.wfFormTypeConfirmation, true);
                        }

                        if (sResult == "")
                        {
                            sResult = ToolFunctions.gsGetFormsToPrint(oClientInfo, lOrderID.ToString(), "SalesOrders", false, ToolFunctions.wfEnumPrintFormTypes.wfPrintormInvoice, true);
                        }

                        string sSelectedFormOrSmartreportID = sResult;
                        // A result without a semicolon is used as a whole; with semicolons, the
                        // first entry is used when it is not empty.
                        if (sResult.Contains(";"))
                        {
                            string[] arrResult = sResult.Split(';');
                            if (arrResult[0] != "")
                            {
                                sSelectedFormOrSmartreportID = arrResult[0];
                            }
                        }

                        if (sSelectedFormOrSmartreportID == "")
                        {
                            p_Response.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Die Formularvariante konnte nicht ermittelt werden. Bitte prüfen Sie die Druckvorgaben.");
                            return p_Response;
                        }


                        // An "SR" prefix marks a Smartreport: Substring(2) turns "SR15" into 15.
                        // Any other value is read as a form ID.
                        if (sSelectedFormOrSmartreportID.gsLeft(2) == "SR")
                        {
                            lSmartReportID = DataTypeFunctions.glCInt(sSelectedFormOrSmartreportID.Substring(2));
                        }
                        else
                        {
                            lFormID = DataTypeFunctions.glCInt(sSelectedFormOrSmartreportID);
                        }

                    }

                    // Runs with the explicitly passed IDs as well as with the IDs chosen above.
                    bytPDF = FrontendApp.Print.ToolFunctions.gabCreateOrderPDF(oClientInfo, lOrderID, lFormID, FrontendApp.Print.ToolFunctions.wfEnumOrderType.wfSalesOrder, true, lSmartReportID);


                }
                else
                {
                    p_Response.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Das Pflichtfeld [OrderID] wurde nicht gesetzt");
                }
            }
            catch (Exception ex)
            {
                p_Response.ErrMsg = ex.Message;
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - gabGetOrderPDF: " + ex.Message, Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            p_SalesOrderPDF.PDF = bytPDF;
            p_Response.SalesOrderPDF = p_SalesOrderPDF;

            return p_Response;
        }

        /// <summary>
        /// Builds an IN clause over the IDs returned by gsGetAllReferenceOrders, for example
        /// "so.OrderID IN (4,9)". An empty list becomes "-1", which keeps the IN list syntactically
        /// non-empty.
        /// </summary>
        private static string msGetReferenceOrderClause(ClientInfo oClientInfo, int lOrderID)
        {
            string sOrderClause = SalesOrderTools.gsGetAllReferenceOrders(oClientInfo, lOrderID);
            if (string.IsNullOrEmpty(sOrderClause))
                sOrderClause = "-1";

            string sClause;
            sClause = "so.OrderID IN (" + sOrderClause + ")";

            return sClause;
        }

        /// <summary>
        /// Returns every central transactor without any filter, mapped field by field.
        /// </summary>
        public static System.Collections.Generic.List<CentralTransactor> glstGetCentralTransactors(ClientInfo oClientInfo)
        {
            System.Collections.Generic.List<CentralTransactor> lstCentralTransactors = new System.Collections.Generic.List<CentralTransactor>();

            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "ct.TransactorID, ct.TransactorName, ct.TransactorDesc, ct.TransactorCustomerID, ct.PrintText, ct.TakeOpenItems", "tdCentralTransactors ct");

            while (rs.EOF == false)
            {
                CentralTransactor oCentralTransactor = new CentralTransactor();

                oCentralTransactor.TransactorID = rs["TransactorID"].lValue;
                oCentralTransactor.TransactorName = rs["TransactorName"].sValue;
                oCentralTransactor.TransactorDesc = rs["TransactorDesc"].sValue;
                oCentralTransactor.TransactorCustomerID = rs["TransactorCustomerID"].lValue;
                oCentralTransactor.PrintText = rs["PrintText"].sValue;
                oCentralTransactor.TakeOpenItems = rs["TakeOpenItems"].bValue;

                lstCentralTransactors.Add(oCentralTransactor);

                rs.MoveNext();
            }

            return lstCentralTransactors;
        }

        /// <summary>
        /// Returns every order text ordered by TextID, each with its language variants ordered by
        /// language. An exception is only logged, and the texts collected up to that point are
        /// still returned.
        /// </summary>
        public static System.Collections.Generic.List<OrderText> glstGetOrderTexts(ClientInfo oClientInfo)
        {
            System.Collections.Generic.List<OrderText> lstOrderTexts = new System.Collections.Generic.List<OrderText>();

            try
            {
                string sSelect;
                string sFrom;
                string sWhere;

                sSelect = "ot.TextID, ot.TextDesc, ot.TextContent, ot.TextType, ot.DivisionNr";
                sFrom = "tdOrderTexts ot";

                sWhere = string.Empty;

                Recordset rsOrderTexts;
                rsOrderTexts = DataMethods.grsGetDBRecordset(oClientInfo, sSelect, sFrom, sWhere, "", "ot.TextID");

                while (rsOrderTexts.EOF == false)
                {
                    OrderText oOrderText;
                    oOrderText = new OrderText();

                    oOrderText.oDyn.gbInit(rsOrderTexts);

                    Recordset rsOrderTextLanguages;
                    rsOrderTextLanguages = DataMethods.grsGetDBRecordset(oClientInfo, "otl.Language, otl.TextContent", "tdOrderTextLanguages otl", "TextID=" + rsOrderTexts["TextID"].lValue.ToString(), "", "otl.Language");

                    while (rsOrderTextLanguages.EOF == false)
                    {
                        OrderTextLanguage oOrderTextLanguage = new OrderTextLanguage();

                        oOrderTextLanguage.oDyn.gbInit(rsOrderTextLanguages);
                        oOrderText.OrderTextLanguages.Add(oOrderTextLanguage);

                        rsOrderTextLanguages.MoveNext();
                    }

                    // Verarbeitungspause?!?
                    SoapAPITools.gProcessDelay(oClientInfo);

                    lstOrderTexts.Add(oOrderText);

                    rsOrderTexts.MoveNext();
                }
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("SoapAPI - glstGetOrderTexts: " + ex.Message);
            }

            return lstOrderTexts;
        }

        /// <summary>
        /// Adds one lock of the given type to an order. The checks run in order: positive order ID
        /// (1), positive lock type (2), order exists (3), lock type exists (4), and lock not
        /// already set (5), which prevents duplicate rows. Only then is the row inserted into
        /// tdSalesOrderLocks.
        /// </summary>
        public static ResponseAddSalesOrderLock goAddSalesOrderLock(ClientInfo oClientInfo, int lOrderID, int lLockTypeID, ResponseAddSalesOrderLock oRes)
        {
            try
            {
                if (lOrderID <= 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "1";
                    oRes.ErrMsg = "Es wurde kein Beleg übergeben";
                    return oRes;
                }

                if (lLockTypeID <= 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "2";
                    oRes.ErrMsg = "Es wurde keine Belegsperre übergeben";
                    return oRes;
                }

                if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdSalesOrders", "OrderID=" + lOrderID.ToString()) == false)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "3";
                    oRes.ErrMsg = "Der übergebene Beleg existiert nicht";
                    return oRes;
                }

                if (DataMethods.gbDBExists(oClientInfo, "LockTypeID", "tdSalesOrderLockTypes", "LockTypeID=" + lLockTypeID.ToString()) == false)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "4";
                    oRes.ErrMsg = "Die übergebene Belegsperre existiert nicht";
                    return oRes;
                }

                if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdSalesOrderLocks", "OrderID=" + lOrderID.ToString() + " AND LockType=" + lLockTypeID.ToString()))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "5";
                    oRes.ErrMsg = "Die Belegsperre ist bereits gesetzt";
                    return oRes;
                }

                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdSalesOrderLocks (OrderID,LockType) VALUES (" + lOrderID.ToString() + "," + lLockTypeID.ToString() + ")");
            }
            catch (Exception ex)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "6";
                oRes.ErrMsg = "Fehler beim Setzen der Belegsperre";
                oClientInfo.LogSysEvent("SoapAPI - goAddSalesOrderLock: " + ex.Message, Sys.Tools.wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            return oRes;
        }
    }
}
