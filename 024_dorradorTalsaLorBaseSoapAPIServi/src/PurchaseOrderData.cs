/*
 * Serves a SOAP API for purchase orders: it creates, updates, derives follow-up orders, reads,
 * lists, deletes, locks and renders them as PDF. The three write paths each check their input and
 * prepare a business-layer order object, then hand it to moSavePurchaseOrder. That method copies
 * header fields and positions onto the order and saves it twice inside one database transaction,
 * with before and after events around the save, then reads the stored order back. The read paths
 * build an SQL where clause and share mlstGetPurchaseOrders, which turns one header query plus one
 * position query per order into API data objects. Most public methods report failure by setting
 * ResponseCode "ERROR", ErrCode and ErrMsg on the response object they were handed and returning
 * it, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorrador.TalsaLor.Base.SoapAPI.DataTypes;
using dorrador.Sys.Data;
using dorrador.TalsaLor.Purchase.Orders;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.TalsaLor.PrintServices;
using dorrador.FrontendApp.Print;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
using PurchaseOrder = dorrador.TalsaLor.Base.SoapAPI.DataTypes.PurchaseOrder;
using Attribute = dorrador.TalsaLor.Base.SoapAPI.DataTypes.Attribute;
using PurchasePosTypes = dorrador.TalsaLor.Purchase.Orders.PublicEnums.wfEnumPurchasePosTypes;

namespace dorrador.TalsaLor.Base.SoapAPI.Service
{
    /// <summary>
    /// Has no fields, so nothing is shared between calls: every method works only on its arguments
    /// and on the client database reached through oClientInfo. ErrCode values are numbered per
    /// method, so the same code means different things in different methods.
    /// </summary>
    public class PurchaseOrderData
    {
        /// <summary>
        /// Purchase Ordername
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oOrder"></param>
        /// <param name="oRes"></param>
        /// <returns></returns>
        public static ResponsePurchaseOrder goCreatePurchaseOrder(ClientInfo oClientInfo, PurchaseOrder oOrder, ResponsePurchaseOrder oRes)
        {
            // Checks run in a fixed order and stop at the first failure: supplier present (1),
            // positions present (2), supplier resolvable (11), new order initialised (3), order
            // type valid (18) and initialised (4), supplier set (5). Only then is the division
            // applied and the save delegated.
            try
            {
                // This is the business-layer order, which is a different type from the API
                // PurchaseOrder in oOrder; the using alias at the top of the file makes the short
                // name refer to the API type.
                dorrador.TalsaLor.Purchase.Orders.PurchaseOrder oPurchaseOrder = new dorrador.TalsaLor.Purchase.Orders.PurchaseOrder();

                // A null oOrder makes this access throw, and the catch below then reports code 17.
                if (oOrder.Supplier == null)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "1";
                    oRes.ErrMsg = "Es wurde kein Lieferant übergeben";

                    return oRes;
                }

                // A request without positions is rejected here, so a created order always starts
                // with at least one requested position. If the list itself is null, reading Count
                // throws and ends in code 17.
                if (oOrder.PurchaseOrderPositions.Count == 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "2";
                    oRes.ErrMsg = "Keine Belegpositionen zum Anlegen übergeben";
                    return oRes;
                }

                // A SupplierID of 0 means the caller sent only a supplier number. The ID found for
                // that number is written back into the caller's Supplier object, and a result of 0
                // is treated as no match.
                if (oOrder.Supplier.SupplierID == 0)
                {
                    oOrder.Supplier.SupplierID = SoapAPITools.glGetSupplierIDFromSupplierNumber(oClientInfo, oOrder.Supplier.SupplierNumber);

                    // For example, SupplierID 0 with a number that matches no supplier still gives
                    // 0 after the lookup, so the request fails with code 11.
                    if (oOrder.Supplier.SupplierID == 0)
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "11";
                        oRes.ErrMsg = "Es wurde kein gültiger Lieferant übergeben";
                        return oRes;
                    }
                }

                //neuer Beleg
                if (!(oPurchaseOrder.gbNew(oClientInfo)))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "3";
                    oRes.ErrMsg = "Fehler beim Initialisieren des Beleges";
                    return oRes;
                }

                //Belegart prüfen
                int nOrderType = oOrder.OrderTypeID;
                // An explicit order type must exist in tdPurchaseOrderTypes. A type of 0 is
                // replaced by the configured setting, converted with glCInt, and is not checked
                // for existence here; gbInitOrderType decides whether it is usable and fails with
                // code 4 if it is not.
                if (nOrderType == 0)
                {
                    //Wenn es keine Belegart gibt, wird die aus der Einstellung "Anlegen Purchase Ordername" verwendet
                    nOrderType = DataTypeFunctions.glCInt(SoapAPITools.gsGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.PurchaseOrderType));
                }
                else //Prüfen, ob die übergebene Belegart existiert
                {
                    // The type is an int, so the where clause is built by plain concatenation, for
                    // example "OrderType=3".
                    if (!DataMethods.gbDBExists(oClientInfo, "OrderType", "tdPurchaseOrderTypes", "OrderType=" + nOrderType, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "18";
                        oRes.ErrMsg = "Die übergebene Belegart existiert nicht";
                        return oRes;
                    }
                }

                //Belegart initialisieren
                if (!(oPurchaseOrder.gbInitOrderType(oClientInfo, nOrderType)))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "4";
                    oRes.ErrMsg = "Fehler beim Initialisieren der Belegart";
                    return oRes;
                }

                //Lieferant setzen
                if (!PurchaseOrderMethods.gbSetSupplier(oClientInfo, oPurchaseOrder, oOrder.Supplier.SupplierID))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "5";
                    oRes.ErrMsg = "Fehler beim Setzen des Lieferanten";
                    return oRes;
                }

                //Mandantennummer gesetzt
                int lDivisionNr = oOrder.DivisionNr;
                // Division fallback: if the request's DivisionNr is 0, the configured setting is
                // used instead. For example, 0 in the request with a setting of "3" gives 3.
                if (lDivisionNr == 0)
                {
                    //Wenn keine DivisionNr im Beleg übergeben wurde, dann Wert aus XML-Setting verwenden
                    lDivisionNr = DataTypeFunctions.glCInt(SoapAPITools.gsGetSettingValue(oClientInfo, SoapAPITools.SoapAPISettings.CreatePurchaseOrderDivisionNr));
                }
                // If neither the request nor the setting yields a positive number, DivisionNr is
                // left as the order's initialisation set it.
                if (lDivisionNr > 0)
                {
                    // Order type, supplier and division are applied before moSavePurchaseOrder
                    // copies the remaining header fields and positions and saves the order.
                    oPurchaseOrder.oMember.set_Prop("DivisionNr", lDivisionNr);
                }

                //Speichern des Beleges
                oRes = moSavePurchaseOrder(oClientInfo, oOrder, oRes, oPurchaseOrder, OrderMethod.CreatePurchaseOrder);


            }
            catch (Exception exc)
            {
                // moSavePurchaseOrder catches its own exceptions, so this handler only sees
                // exceptions raised during the checks and setup above. Both handlers use code 17.
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "17";
                oRes.ErrMsg = "Fehler beim Speichern des Belegs";
                oClientInfo.LogSysEvent("SoapAPI - goCreatePurchaseOrder: " + exc.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            // Returns the same response instance that was passed in, because moSavePurchaseOrder
            // also hands back its oRes argument.
            return oRes;
        }

        /// <summary>
        /// Beleg ändern
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oOrder"></param>
        /// <param name="oRes"></param>
        /// <returns></returns>
        public static ResponsePurchaseOrder goUpdatePurchaseOrder(ClientInfo oClientInfo, PurchaseOrder oOrder, ResponsePurchaseOrder oRes)
        {
            // Errors: 21 for an unknown order, 25 for a read-only order, 22 if loading fails, 23
            // for an unexpected exception; codes from moSavePurchaseOrder can also appear.
            try
            {
                // Update does not touch the supplier, order type or division. Only what
                // moSavePurchaseOrder copies changes, and existing positions not named in the
                // request are flagged as deleted there.
                dorrador.TalsaLor.Purchase.Orders.PurchaseOrder oPurchaseOrder = new dorrador.TalsaLor.Purchase.Orders.PurchaseOrder();

                //Prüfen, ob der übergebene Beleg existiert
                int lOrderID = oOrder.OrderID;
                // With no OrderID, the order is looked up by OrderNumber. With an OrderID, the ID
                // is read back from the table to confirm it exists. Either way a result of 0 means
                // no row matched.
                if (oOrder.OrderID == 0)
                {
                    lOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdPurchaseOrders", "OrderNumber=" + oOrder.OrderNumber.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                else
                {
                    lOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdPurchaseOrders", "OrderID=" + oOrder.OrderID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                // For example, OrderID 0 with an OrderNumber that has no row gives 0 here and code
                // 21.
                if (lOrderID == 0)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "21";
                    oRes.ErrMsg = "Es wurde kein gültiger Beleg übergeben";
                    return oRes;
                }

                //Aufträge mit Logistikbestätigung dürfen nicht mehr über SOAP-API geändert werden
                string sMsg = string.Empty;
                // When the read-only check returns true, the explanation it writes into sMsg
                // becomes the ErrMsg of code 25.
                if (PurchaseOrderInfo.gbGetOrderInfoReadOnly(oClientInfo, lOrderID, ref sMsg))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "25";
                    oRes.ErrMsg = sMsg;
                    return oRes;
                }
                
                
                //laden des Beleges
                if (!(oPurchaseOrder.gbLoad(oClientInfo, lOrderID, false)))
                {
                    // The order is loaded with its current positions, which moSavePurchaseOrder
                    // then reconciles against the request in update mode.
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "22";
                    oRes.ErrMsg = "Fehler beim Laden des Beleges";
                    return oRes;
                }

                //Speichern des Beleges
                oRes = moSavePurchaseOrder(oClientInfo, oOrder, oRes, oPurchaseOrder, OrderMethod.UpdatePurchaseOrder);


            }
            catch (Exception exc)
            {
                // Exceptions thrown inside moSavePurchaseOrder are handled there with code 17, so
                // code 23 only covers the lookup, the read-only check and loading.
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "23";
                oRes.ErrMsg = "Fehler beim Ändern des Belegs";
                oClientInfo.LogSysEvent("SoapAPI - goUpdatePurchaseOrder: " + exc.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return oRes;
        }

        /// <summary>
        /// Beleg weiterverarbeiten
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oOrder"></param>
        /// <param name="oRes"></param>
        /// <returns></returns>
        public static ResponsePurchaseOrder goProcessPurchaseOrder(ClientInfo oClientInfo, int lSourceOrderID, PurchaseOrder oOrder, ResponsePurchaseOrder oRes)
        {
            // Derives a follow-up order from an existing one. lSourceOrderID names the source, and
            // oOrder supplies the target order type plus optional header and position changes.
            try
            {
                // The source order must exist, otherwise code 21 is returned.
                if (!DataMethods.gbDBExists(oClientInfo, "OrderID", "tdPurchaseOrders", "OrderID=" + lSourceOrderID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "21";
                    oRes.ErrMsg = "Es wurde kein gültiger Beleg übergeben";
                    return oRes;
                }

                // Prüfen, ob eine existierende Belegart übergeben wurde
                if (!(oOrder != null && oOrder.OrderTypeID > 0) || !DataMethods.gbDBExists(oClientInfo, "OrderType", "tdPurchaseOrderTypes", "OrderType=" + oOrder.OrderTypeID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "27";
                    oRes.ErrMsg = "Es wurde keine Belegart übergeben";
                    return oRes;
                }

                // Reaching this point means oOrder is not null and its OrderTypeID is positive and
                // exists. The short-circuiting condition above returns code 27 before the database
                // check whenever oOrder is null or the type is not positive. The source ID is
                // passed as a string.
                dorrador.TalsaLor.Purchase.Orders.PurchaseOrder oPurchaseOrder = PurchaseOrderMethods2.goCreatePurchaseOrder(oClientInfo, oOrder.OrderTypeID, lSourceOrderID.ToString(), 0, false);
                // A null result from the creation helper is the only failure signal checked here,
                // and it gives code 28.
                if (oPurchaseOrder == null)
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "28";
                    oRes.ErrMsg = "Fehler beim Weiterverarbeiten des Belegs";
                    return oRes;
                }

                //Speichern des Beleges
                oRes = moSavePurchaseOrder(oClientInfo, oOrder, oRes, oPurchaseOrder, OrderMethod.ProcessPurchaseOrder);


            }
            catch (Exception exc)
            {
                // As with update, exceptions raised inside moSavePurchaseOrder are reported there
                // with code 17, not with code 26.
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "26";
                oRes.ErrMsg = "Fehler beim Weiterverarbeiten des Belegs";
                oClientInfo.LogSysEvent("SoapAPI - goProcessPurchaseOrder: " + exc.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return oRes;
        }

        /// <summary>
        /// Shared save step for the three write modes. Each header field is applied only when the
        /// request carries it: strings when non-empty, IDs when positive, dates and flags when
        /// their Specified flag is set. A null string field such as CurrUnit throws on Length and
        /// ends in code 17. No transaction is open until every in-memory change is done, so early
        /// returns before that point leave the database untouched.
        /// </summary>
        private static ResponsePurchaseOrder moSavePurchaseOrder(ClientInfo oClientInfo, PurchaseOrder oOrder, ResponsePurchaseOrder oRes, dorrador.TalsaLor.Purchase.Orders.PurchaseOrder oPurchaseOrder, OrderMethod oOrderMethod)
        {
            try
            {
                //Währung
                if (oOrder.CurrUnit.Length > 0)
                {
                    // Currency is changed only for a non-empty CurrUnit; a false result aborts
                    // with code 15 before any other field is applied.
                    if (!(PurchaseOrderMethods.gbChangeCurrency(oClientInfo, oPurchaseOrder, oOrder.CurrUnit, 0)))
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "15";
                        oRes.ErrMsg = "Fehler beim Setzen der Währung";
                        return oRes;
                    }
                }

                //Zahlungskondition
                if (oOrder.PaymentConditionID > 0)
                {
                    // A positive PaymentConditionID is handed to gbSetPayment, and a false result
                    // aborts with code 16.
                    if (!(PurchaseOrderMethods.gbSetPayment(oClientInfo, oPurchaseOrder, oOrder.PaymentConditionID)))
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "16";
                        oRes.ErrMsg = "Fehler beim Setzen der Zahlungskondition";
                        return oRes;
                    }
                }

                //Belegdatum
                if (oOrder.OrderDateSpecified)
                {
                    // Without OrderDateSpecified the date is kept: on create, whatever
                    // initialisation set; on update, the stored value.
                    oPurchaseOrder.oMember.set_Prop("OrderDate", oOrder.OrderDate);
                }

                //Buchungsdatum
                if (oOrder.BookingDateSpecified)
                {
                    // BookingDate follows the same rule: it is only overwritten when
                    // BookingDateSpecified is set.
                    oPurchaseOrder.oMember.set_Prop("BookingDate", oOrder.BookingDate);
                }

                //Versandart
                if (oOrder.ShipmentCondition.Length > 0)
                {
                    // ShipmentCondition and DeliveryCondition are copied as plain strings with no
                    // lookup against any table.
                    oPurchaseOrder.oMember.set_Prop("ShipmentCondition", oOrder.ShipmentCondition);
                }

                //dispositionsart
                if (oOrder.DeliveryCondition.Length > 0)
                {
                    oPurchaseOrder.oMember.set_Prop("DeliveryCondition", oOrder.DeliveryCondition);
                }

                //Lieferadresse
                if (oOrder.DeliveryAddress != null)
                {
                    // A delivery address given only by AddressNumber is resolved to an ID, and the
                    // ID is written back into the request object. If no address matches, the ID
                    // stays 0 and the address is skipped without an error.
                    if (oOrder.DeliveryAddress.AddressID == 0)
                    {
                        oOrder.DeliveryAddress.AddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", "AddressNumber=" + DataTools.gsStr2Sql(oOrder.DeliveryAddress.AddressNumber), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }
                    if (oOrder.DeliveryAddress.AddressID > 0)
                    {
                        // gbSetDeliveryAddressID also returns false when the ID has no row in
                        // tdAddresses, so an unknown positive ID gives code 6.
                        if (!PurchaseOrderData.gbSetDeliveryAddressID(oClientInfo, oPurchaseOrder, oOrder.DeliveryAddress.AddressID))
                        {
                            oRes.ResponseCode = "ERROR";
                            oRes.ErrCode = "6";
                            oRes.ErrMsg = "Fehler beim Setzen der Lieferadresse";
                            return oRes;
                        }
                    }
                }

                //Manueller Deliverstatus
                if ((oOrder.ManualOrderStateID > 0) | (oOrder.ManualOrderStateDesc.Length > 0))
                {
                    //StateID via StateDesc ermitteln
                    if (oOrder.ManualOrderStateID == 0)
                    {
                        // The non-short-circuit | above evaluates both sides, so
                        // ManualOrderStateDesc is read even when an ID is given. A description is
                        // only used when the ID is 0, and an unmatched description gives 0, which
                        // leaves the state unchanged without an error.
                        oOrder.ManualOrderStateID = DataMethods.glGetDBValue(oClientInfo, "StateID", "tdPurchaseOrderStates", "StateDesc=" + DataTools.gsStr2Sql(oOrder.ManualOrderStateDesc), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    }
                    if (oOrder.ManualOrderStateID > 0)
                    {
                        oPurchaseOrder.oMember.set_Prop("ManualOrderState", oOrder.ManualOrderStateID);
                    }
                }

                //ExtBelegnummer
                if (oOrder.ReferenceOrderNumber.Length > 0)
                {
                    oPurchaseOrder.oMember.set_Prop("ReferenceOrderNumber", oOrder.ReferenceOrderNumber);
                }

                //Vorgangsbezeichner
                if (oOrder.ReferenceText.Length > 0)
                {
                    // ReferenceText is cut to its first 100 characters by Left. For example, a
                    // 150-character text is stored as characters 1 to 100.
                    oPurchaseOrder.oMember.set_Prop("ReferenceText", oOrder.ReferenceText.Left(100));
                }

                //Kommentar
                if (oOrder.MemoText.Length > 0)
                {
                    // MemoText is copied whole with no length limit, unlike ReferenceText.
                    oPurchaseOrder.oMember.set_Prop("MemoText", oOrder.MemoText);
                }

                //DefaultLager
                if (oOrder.DefaultWarehouse > 0)
                {
                    // A warehouse ID not found in tdWarehouses is ignored without an error, and
                    // the previous default warehouse stays.
                    if (DataMethods.gbDBExists(oClientInfo, "WarehouseID", "tdWarehouses", "WarehouseID=" + oOrder.DefaultWarehouse.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        oPurchaseOrder.oMember.set_Prop("DefaultWarehouse", oOrder.DefaultWarehouse);
                    }
                }

                //Vertriebsmitarbeiter
                if (oOrder.UserInitials.Length > 0)
                {
                    // Initials are accepted only if they exist in tsDatabaseUsers, and they are
                    // stored in the order's UserName property. Unknown initials are ignored.
                    if (DataMethods.gbDBExists(oClientInfo, "UserInitials", "tsDatabaseUsers", "UserInitials=" + oOrder.UserInitials.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        oPurchaseOrder.oMember.set_Prop("UserName", oOrder.UserInitials);
                    }
                }

                //LieferDatum
                if (oOrder.DeliveryDateSpecified)
                {
                    oPurchaseOrder.oMember.set_Prop("DeliveryDate", oOrder.DeliveryDate);
                }

                //Completed1
                if (oOrder.OrderCompleted1Specified)
                {
                    oPurchaseOrder.oMember.set_Prop("OrderCompleted1", oOrder.OrderCompleted1);
                }

                //Completed
                if (oOrder.OrderCompletedSpecified)
                {
                    oPurchaseOrder.oMember.set_Prop("OrderCompleted", oOrder.OrderCompleted);
                }

                //PriceType
                if (oOrder.PriceTypeSpecified)
                {
                    // The result of the price type change is not checked, so a failure here does
                    // not stop the save.
                    PurchaseOrderMethods.gbChangePriceType(oClientInfo, oPurchaseOrder, (int)oOrder.PriceType);
                }

                //Attribute
                if (oOrder.Attributes != null)
                {
                    // A null Attributes list skips this block. Attributes that gbAttributeExists
                    // does not confirm are dropped without an error.
                    foreach (Attribute oAttribute in oOrder.Attributes)
                    {
                        string sAttributeName = oAttribute.AttributeName;
                        // Property names carry the "Attribute_" prefix: "Color" becomes
                        // "Attribute_Color", and "Attribute_Color" is left as it is. The value
                        // check and the existence check below still receive the name exactly as
                        // the caller sent it.
                        if (sAttributeName.Left(10) != "Attribute_")
                        {
                            sAttributeName = "Attribute_" + sAttributeName;
                        }

                        string sAttribValue = SoapAPITools.gsCheckAttributeValue2(oClientInfo, oAttribute.AttributeName, oAttribute.AttributeValue);

                        if (SoapAPITools.gbAttributeExists(oClientInfo, oAttribute.AttributeName))
                        {
                            oPurchaseOrder.oMember.set_Prop(sAttributeName, sAttribValue);
                        }
                    }
                }

                //Positionen
                if (
                    oOrderMethod == OrderMethod.UpdatePurchaseOrder
                    ||
                        (
                        oOrderMethod == OrderMethod.ProcessPurchaseOrder
                        &&
                        oOrder.PurchaseOrderPositions.Count > 0
                        )
                    )
                {
                    // Update mode always flags every loaded position as deleted with -1. Process
                    // mode does so only when the request lists positions; otherwise the positions
                    // copied from the source are kept unchanged. Positions named in the request
                    // are set back to 0 in the loop below, so any position the request leaves out
                    // stays flagged. Create mode skips this step.
                    foreach (PurchaseOrderPos oExistingPosition in oPurchaseOrder.Positions)
                        oExistingPosition.oMember.set_Prop("PosDeleted", -1);

                }

                foreach (PurchaseOrderPosition oPosition in oOrder.PurchaseOrderPositions)
                {
                    // Position type defaults to product. The switch has no default branch, so any
                    // PosType other than product or text, for example 99, is treated as a product.
                    PurchasePosTypes nPosType = PurchasePosTypes.wfPurchasePosTypeProduct;

                    PurchaseOrderPos oPurchaseOrderPos = new PurchaseOrderPos();

                    // An OrderPosID of 0 means a new position. Any other value refers to a
                    // position already on the order object; in create mode that means searching
                    // the new order's own positions.
                    if (oPosition.OrderPosID == 0) //Neue Position
                    {
                        switch (oPosition.PosType)
                        {
                            case (int)PurchasePosTypes.wfPurchasePosTypeProduct:
                                nPosType = PurchasePosTypes.wfPurchasePosTypeProduct;
                                break;
                            case (int)PurchasePosTypes.wfPurchasePosTypeText:
                                nPosType = PurchasePosTypes.wfPurchasePosTypeText;
                                break;
                        }
                        
                        // The result of initialising the new position is not checked.
                        oPurchaseOrderPos.gbNew(oClientInfo, nPosType);

                        if (nPosType == PurchasePosTypes.wfPurchasePosTypeProduct)
                        {
                            // The product is taken from ProductID, or looked up by ProductNumber
                            // when the ID is 0.
                            int lProductID = oPosition.ProductID;
                            if (lProductID == 0)
                            {
                                lProductID = DataMethods.glGetDBValue(oClientInfo, "ProductID", "tdProducts", "ProductNumber=" + DataTools.gsStr2Sql(oPosition.ProductNumber), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            }
                            if (lProductID == 0)
                            {
                                // A product that cannot be resolved skips this position without an
                                // error: it is never added, and the rest of the request continues.
                                continue;
                            }

                            //Artikel setzen
                            if (!PurchaseOrderPosMethods.gbSetProduct(oClientInfo, oPurchaseOrder, oPurchaseOrderPos, lProductID, true))
                            {
                                // If setting the product fails, the whole request stops with code
                                // 8. The position has not been added yet, and the save steps below
                                // are never reached.
                                oRes.ResponseCode = "ERROR";
                                oRes.ErrCode = "8";
                                oRes.ErrMsg = "Fehler beim Setzen des Artikels";
                                return oRes;
                            }
                        }

                        //Position hinzufügen
                        if (!oPurchaseOrder.Positions.bAdd(oPurchaseOrderPos))
                        {
                            // Text positions reach this point with no product. A failed add stops
                            // the request with code 7.
                            oRes.ResponseCode = "ERROR";
                            oRes.ErrCode = "7";
                            oRes.ErrMsg = "Fehler beim Setzen der Belegposition";
                            return oRes;
                        }

                    }
                    else //Positionen ändern
                    {
                        // For update, the request's OrderPosID is compared with each loaded
                        // position's OrderPosID. For process, it is compared with each copied
                        // position's ReferencePosID instead, so callers name positions by the
                        // source order's position IDs.
                        if (oOrderMethod != OrderMethod.ProcessPurchaseOrder)
                        {
                            oPurchaseOrderPos = ((PurchaseOrderData.goGetPosition(oClientInfo, oPurchaseOrder, oPosition.OrderPosID)));
                        }
                        else
                        {
                            oPurchaseOrderPos = ((PurchaseOrderData.goGetPosition(oClientInfo, oPurchaseOrder, oPosition.OrderPosID, true)));
                        }


                        if (oPurchaseOrderPos != null)
                        {
                            // Setting PosDeleted back to 0 keeps this position after the flagging
                            // step above.
                            oPurchaseOrderPos.oMember.set_Prop("PosDeleted", 0);
                        }
                        else
                        {
                            oRes.ResponseCode = "ERROR";
                            oRes.ErrCode = "24";
                            oRes.ErrMsg = "Die Belegposition (OrderPosID: " + oPosition.OrderPosID.ToString() + ") existiert nicht";
                            return oRes;
                        }

                        // For existing positions the type comes from the stored position, so the
                        // request's PosType is ignored.
                        nPosType = (PurchasePosTypes)DataTypeFunctions.glCInt(oPurchaseOrderPos.oMember.get_lProp("PosType", 0));

                    }




                    if (nPosType == PurchasePosTypes.wfPurchasePosTypeProduct)
                    {
                        //Name1
                        if (oPosition.Name1.Length > 0)
                        {
                            // Name1, Name2 and PosText are overwritten only when the request's
                            // value is non-empty. Quantity, set just below, is written
                            // unconditionally with whatever value the request carries.
                            oPurchaseOrderPos.oMember.set_Prop("Name1", oPosition.Name1);
                        }

                        //Name2
                        if (oPosition.Name2.Length > 0)
                        {
                            oPurchaseOrderPos.oMember.set_Prop("Name2", oPosition.Name2);
                        }

                        //PosText
                        if (oPosition.PosText.Length > 0)
                        {
                            oPurchaseOrderPos.oMember.set_Prop("PosText", oPosition.PosText);
                        }

                        //Menge
                        oPurchaseOrderPos.oMember.set_Prop("Quantity", oPosition.Quantity);

                        //MWst
                        if (oPosition.TaxKeySpecified || oPosition.TaxKey != 0)
                        {
                            // TaxKey is applied when TaxKeySpecified is set or the key is
                            // non-zero. A key of 0 therefore needs TaxKeySpecified to be written.
                            oPurchaseOrderPos.oMember.set_Prop("TaxKey", oPosition.TaxKey);
                        }

                        // With RecalcPos false, the request's Discount and Price are written and
                        // the price is marked manual. With RecalcPos true, both are left as they
                        // were set when the product was assigned.
                        if (!oOrder.RecalcPos)
                        {
                            //Discount
                            oPurchaseOrderPos.oMember.set_Prop("Discount", oPosition.Discount);

                            //Preis                              
                            oPurchaseOrderPos.oMember.set_Prop("Price", oPosition.Price);
                            oPurchaseOrderPos.oMember.set_Prop("PriceManual", true);
                        }

                        //Variante
                        if (oPosition.VariantID > 0)
                        {
                            // A positive VariantID replaces all variants of the position with
                            // exactly one. Its Quantity and BaseQuantity both come from the
                            // position quantity set above: for example, Quantity 5 gives a variant
                            // with Quantity 5 and BaseQuantity 5.
                            PurchaseOrderPosVar oVariant = new PurchaseOrderPosVar();
                            oVariant.oMember.set_Prop("VariantID", oPosition.VariantID);
                            oVariant.oMember.set_Prop("Quantity", oPurchaseOrderPos.oMember.get_cProp("Quantity", 0));
                            oVariant.oMember.set_Prop("BaseQuantity", oPurchaseOrderPos.oMember.get_cProp("Quantity", 0));
                            oPurchaseOrderPos.gClearVariants();
                            oPurchaseOrderPos.Variants.Add(oVariant);
                        }

                        //Lager
                        if (oPosition.WarehouseID > 0)
                        {
                            // An unknown position warehouse is ignored like the order's default
                            // warehouse above.
                            if (DataMethods.gbDBExists(oClientInfo, "WarehouseID", "tdWarehouses", "WarehouseID=" + oPosition.WarehouseID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                            {
                                oPurchaseOrderPos.oMember.set_Prop("WarehouseID", oPosition.WarehouseID);
                            }
                        }

                        //Lieferdatum
                        if (oPosition.DeliveryDateSpecified)
                        {
                            // DeliveryDate, PosCompleted1 and PosCompleted on the position follow
                            // the Specified-flag rule used for the header fields.
                            oPurchaseOrderPos.oMember.set_Prop("DeliveryDate", oPosition.DeliveryDate);
                        }

                        //PosCompleted1
                        if (oPosition.PosCompleted1Specified)
                        {
                            oPurchaseOrderPos.oMember.set_Prop("PosCompleted1", oPosition.PosCompleted1);
                        }

                        //PosCompleted
                        if (oPosition.PosCompletedSpecified)
                        {
                            oPurchaseOrderPos.oMember.set_Prop("PosCompleted", oPosition.PosCompleted);
                        }


                        // The order is recalculated after each product position, so totals reflect
                        // every position handled so far. The result is not checked.
                        PurchaseOrderMethods.gbRecalcOrder(oClientInfo, oPurchaseOrder);
                    }
                    else if (nPosType == PurchasePosTypes.wfPurchasePosTypeText)
                    {

                        // Text positions always get all three text fields overwritten, even with
                        // empty strings, unlike product positions.
                        oPurchaseOrderPos.oMember.set_Prop("Name1", oPosition.Name1);
                        oPurchaseOrderPos.oMember.set_Prop("Name2", oPosition.Name2);
                        oPurchaseOrderPos.oMember.set_Prop("PosText", oPosition.PosText);

                    }

                }



                // The transaction begins only now and covers renumbering and both saves. Every
                // path after this point rolls back or commits: a failed save rolls back, success
                // commits, test mode rolls back, and the catch rolls back.
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                //Positionen neu nummerieren
                PurchaseOrderMethods.gbRenumberPos(oClientInfo, oPurchaseOrder);

                DynamicObject oEventParams;

                // A test request runs the full preparation and renumbering but saves nothing.
                if (!oOrder.IsTest)
                {
                    //Before-Event
                    //Das Event "SoapAPIService_CreatePurchaseOrder" soll geworfen werden, wenn die SoapAPI.CreatePurchaseOrder-Methode aufgerufen wird.
                    oEventParams = new DynamicObject();
                    oEventParams.set_Prop("PurchaseOrder", oPurchaseOrder);
                    // The before event uses the name "SoapAPIService_CreatePurchaseOrder" in all
                    // three write modes. Handlers receive the business order under the key
                    // "PurchaseOrder" before it is saved.
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SoapAPIService_CreatePurchaseOrder", "SavePurchaseOrder", "", oEventParams);

                    //Beleg speichern
                    int lOrderID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, false);

                    // The order is saved twice, first with false and then with true. A result of 0
                    // from either call rolls back and returns code 9 or 10, with the order's
                    // Message property appended to the error text.
                    if (lOrderID == 0)
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "9";
                        oRes.ErrMsg = "Fehler beim Speichern des Beleges: " + oPurchaseOrder.oMember.get_sProp("Message", "");
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }

                    //Beleg final speichern
                    if (PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, oPurchaseOrder, true) == 0)
                    {
                        oRes.ResponseCode = "ERROR";
                        oRes.ErrCode = "10";
                        oRes.ErrMsg = "Fehler beim finalen Speichern des Beleges: " + oPurchaseOrder.oMember.get_sProp("Message", "");
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        return oRes;
                    }
                    // The commit comes before the after event, so after-event handlers run outside
                    // this transaction.
                    oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

                    // After-Event
                    oEventParams = new DynamicObject();
                    oEventParams.set_Prop("PurchaseOrder", oPurchaseOrder);
                    SysEvents.gbRaiseAfterEventObject(oClientInfo, "SoapAPIService_CreatePurchaseOrder", "SavePurchaseOrder", "", oEventParams);

                    // The stored order is read back through the normal query path, so the response
                    // shows database values, not the request. If the read finds nothing,
                    // oRes.PurchaseOrder is left unchanged. ResponseCode is not set on success.
                    string sClause = "po.OrderID=" + oPurchaseOrder.lOrderID;
                    List<PurchaseOrder> oPurchaseOrders = mlstGetPurchaseOrders(oClientInfo, sClause);

                    if (oPurchaseOrders.Count > 0)
                    {
                        oRes.PurchaseOrder = oPurchaseOrders.First();
                    }
                }
                else
                {
                    // In test mode the request object itself is echoed back, with the next record
                    // ID, a generated order number and the current time filled in. The rollback
                    // then discards renumbering and whatever those calls wrote inside the
                    // transaction.
                    oRes.ResponseCode = "TEST";

                    oOrder.OrderID = RecordID.glGetNextRecordID(oClientInfo, "tdPurchaseOrders");
                    oOrder.OrderNumber = PurchaseOrderMethods2.gsGetOrderNumber(oClientInfo, oPurchaseOrder);
                    oOrder.OrderDate = DateTime.Now;
                    oRes.PurchaseOrder = oOrder;
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);

                }
            }
            catch (Exception exc)
            {
                // This handler also rolls back, because the exception may come after the
                // transaction has started.
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "17";
                oRes.ErrMsg = "Fehler beim Speichern des Belegs";
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - goCreatePurchaseOrder: " + exc.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return oRes;
        }


        //Ermitteln einer Position anhand der OrderPosID
        public static PurchaseOrderPos goGetPosition(ClientInfo oClientInfo, dorrador.TalsaLor.Purchase.Orders.PurchaseOrder oPurchaseOrder, int lOrderPosID, bool bCheckReferencePosID = false)
        {
            // Linear scan of the order's in-memory positions that returns the first match, or null
            // if none matches. bCheckReferencePosID chooses whether the ID is compared with
            // OrderPosID or with ReferencePosID.
            foreach (PurchaseOrderPos oPurchaseOrderPos in oPurchaseOrder.Positions)
            {
                if (!bCheckReferencePosID)
                {
                    if (oPurchaseOrderPos.oMember.get_lProp("OrderPosID", 0) == lOrderPosID) return oPurchaseOrderPos;
                }
                else
                {
                    if (oPurchaseOrderPos.oMember.get_lProp("ReferencePosID", 0) == lOrderPosID) return oPurchaseOrderPos;
                }
            }

            return null;
        }

        public static ResponsePurchaseOrder goGetPurchaseOrder(ClientInfo oClientInfo, int lOrderID, ResponsePurchaseOrder oRes)
        {
            // Code 1 for an ID of 0 or less, code 2 when no row exists.
            if (lOrderID <= 0)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "1";
                oRes.ErrMsg = "Es wurde kein Beleg übergeben";
                return oRes;
            }

            //Prüfen, ob der übergebene Beleg existiert
            if (!DataMethods.gbDBExists(oClientInfo, "OrderID", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "2";
                oRes.ErrMsg = "Der übergebene Beleg existiert nicht";
                return oRes;
            }

            string sClause = "po.OrderID=" + lOrderID.ToString();
            List<PurchaseOrder> oPurchaseOrders = mlstGetPurchaseOrders(oClientInfo, sClause);

            // The header query inner-joins tdSuppliers, so an order whose supplier row is missing
            // yields an empty list. PurchaseOrder is then left unchanged even though the order
            // exists.
            if (oPurchaseOrders.Count > 0)
            {
                oRes.PurchaseOrder = oPurchaseOrders.First();
            }

            return oRes;
        }

        /// <summary>
        /// Lists orders by optional supplier and earliest order date. With neither given, the
        /// clause stays empty and every order is returned.
        /// </summary>
        public static List<PurchaseOrder> glstGetPurchaseOrders(ClientInfo oClientInfo, Supplier oSupplier, DateTime dtOrderDate)
        {
            string sClause = string.Empty;

            //Lieferant
            int lSupplierID = 0;
            if (oSupplier != null)
            {
                lSupplierID = oSupplier.SupplierID;
                if (lSupplierID == 0)
                {
                    lSupplierID = SoapAPITools.glGetSupplierIDFromSupplierNumber(oClientInfo, oSupplier.SupplierNumber);
                }
            }
            // If the supplier cannot be resolved, the ID is 0 and no supplier filter is added, so
            // orders of every supplier are returned.
            if (lSupplierID > 0)
            {
                sClause = DataTools.gsClauseAnd(sClause, "s.SupplierID=" + lSupplierID.ToString());
            }

            //Belegdatum
            if (dtOrderDate > DateTime.MinValue)
            {
                // DateTime.MinValue means no date filter. Any later date keeps orders dated on or
                // after it.
                sClause = DataTools.gsClauseAnd(sClause, "po.OrderDate>=" + DataTools.gsDate2Sql(dtOrderDate));
            }

            return mlstGetPurchaseOrders(oClientInfo, sClause);
        }

        /// <summary>
        /// Builds an AND-combined clause from the criteria whose Specified flag is set and whose
        /// value is positive or later than DateTime.MinValue. A null condition returns every order.
        /// </summary>
        public static List<PurchaseOrder> glstGetPurchaseOrders(ClientInfo oClientInfo, PurchaseOrderCondition oPurchaseOrderCondition)
        {
            string sClause = string.Empty;

            if (oPurchaseOrderCondition != null)
            {
                //OrderID
                if (oPurchaseOrderCondition.OrderIDSpecified && oPurchaseOrderCondition.OrderID > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "po.OrderID=" + oPurchaseOrderCondition.OrderID.ToString());
                }

                //OrderNumber
                if (oPurchaseOrderCondition.OrderNumber.Length > 0)
                {
                    // OrderNumber has no Specified flag: any non-empty value filters, and the
                    // value is quoted through gs2Sql.
                    sClause = DataTools.gsClauseAnd(sClause, "po.OrderNumber=" + oPurchaseOrderCondition.OrderNumber.gs2Sql());
                }

                //SupplierID
                if (oPurchaseOrderCondition.SupplierIDSpecified && oPurchaseOrderCondition.SupplierID > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "s.SupplierID=" + oPurchaseOrderCondition.SupplierID.ToString());
                }

                //OrderDate von
                if (oPurchaseOrderCondition.OrderDateFromSpecified && oPurchaseOrderCondition.OrderDateFrom > DateTime.MinValue)
                {
                    // Both date bounds are inclusive. For example, from 1 March to 31 March keeps
                    // orders dated on either end.
                    sClause = DataTools.gsClauseAnd(sClause, "po.OrderDate>=" + DataTools.gsDate2Sql(oPurchaseOrderCondition.OrderDateFrom));
                }

                //OrderDate bis
                if (oPurchaseOrderCondition.OrderDateToSpecified && oPurchaseOrderCondition.OrderDateTo > DateTime.MinValue)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "po.OrderDate<=" + DataTools.gsDate2Sql(oPurchaseOrderCondition.OrderDateTo));
                }

                //OrderType
                if (oPurchaseOrderCondition.OrderTypeIDSpecified && oPurchaseOrderCondition.OrderTypeID > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "po.OrderType=" + oPurchaseOrderCondition.OrderTypeID.ToString());
                }

                //ManualOrderState
                if (oPurchaseOrderCondition.ManualOrderStateIDSpecified && oPurchaseOrderCondition.ManualOrderStateID > 0)
                {
                    sClause = DataTools.gsClauseAnd(sClause, "po.ManualOrderState=" + oPurchaseOrderCondition.ManualOrderStateID.ToString());
                }
            }

            return mlstGetPurchaseOrders(oClientInfo, sClause);
        }

        /// <summary>
        /// Returns the orders that gsGetAllReferenceOrders reports for lOrderID, using the same
        /// checks and codes 1 and 2 as goGetPurchaseOrder.
        /// </summary>
        public static ResponsePurchaseOrders glstGetReferencePurchaseOrders(ClientInfo oClientInfo, int lOrderID, ResponsePurchaseOrders oRes)
        {
            if (lOrderID <= 0)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "1";
                oRes.ErrMsg = "Es wurde kein Beleg übergeben";
                return oRes;
            }

            //Prüfen, ob der übergebene Beleg existiert
            if (!DataMethods.gbDBExists(oClientInfo, "OrderID", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "2";
                oRes.ErrMsg = "Der übergebene Beleg existiert nicht";
                return oRes;
            }

            string sClause = msGetReferenceOrderClause(oClientInfo, lOrderID);
            oRes.PurchaseOrders = mlstGetPurchaseOrders(oClientInfo, sClause);
            return oRes;
        }

        /// <summary>
        /// Runs one header query for all matching orders, then one position query per order.
        /// Attribute values come back as extra header columns.
        /// </summary>
        private static List<PurchaseOrder> mlstGetPurchaseOrders(ClientInfo oClientInfo, string sClause)
        {
            List<PurchaseOrder> oPurchaseOrders = new List<PurchaseOrder>();

            //Attribute
            string sAttribFields = string.Empty;
            List<string> aAttributeNames = new List<string>();
            // Lists attribute names whose target is entity 4000, sorted by name. For names "Color"
            // and "Size" this builds ", Attr_Color, Attr_Size".
            Recordset rstAttribs = DataMethods.grsGetDBRecordset(oClientInfo, "a.AttributeName", "tdAttributes a INNER JOIN tdAttributeTargets at ON a.AttributeName = at.AttributeName", "AttributeEntity=4000", "", "a.AttributeName", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            while (!rstAttribs.EOF)
            {
                // These Attr_ columns are selected unqualified, so each must resolve to a column
                // of one of the joined tables.
                sAttribFields = sAttribFields + ", Attr_" + rstAttribs.get_Item("AttributeName").sValue;
                aAttributeNames.Add(rstAttribs.get_Item("AttributeName").sValue);
                rstAttribs.MoveNext();
            }

            #region Fields
            string sFields = string.Empty;

            //Order
            sFields = sFields + "po.OrderID, po.OrderNumber, po.CurrUnit" +
                              ",po.BookingDate, po.OrderDate, po.ShipmentCondition" +
                              ", po.DeliveryCondition, po.OrderType, po.DefaultWarehouse" +
                              ", po.OrderTypeInitials, po.OrderTypeDesc, po.ReferenceOrderID" +
                              ",po.ReferenceOrderNumber,po.ReferenceSign, po.DivisionNr" +
                              ", po.ReferenceText, po.MemoText, po.OrderCompleted" +
                              ", po.OrderCompleted1, po.UserName, po.DeliveryDate" +
                              ",po.Matchcode,po.[Language], po.PriceType, po.WeightSum, po.ContactID ";

            //ManualOrderStates
            sFields = sFields + ",pos.StateID, pos.StateDesc ";

            //Lieferant
            sFields = sFields + ",s.SupplierID, s.SupplierNumber ";

            //Lieferadresse
            sFields = sFields + ",da.AddressID, da.AddressNumber ";

            //Payment
            sFields = sFields + ",popay.PaymentCondition ";

            sFields = sFields + ", po.OrderSum, po.OrderSumGross, po.TaxSum ";

            sFields = sFields + ", po.Name1,po.Name2,po.Street,po.Street2,po.PostalCode,po.City,po.Country,po.ContactName ";
            if (sAttribFields.Length > 0 && sAttribFields.Contains("Attr_"))
            {
                sFields = sFields + sAttribFields;
            }
            #endregion

            #region Tables
            string sTables = string.Empty;
            sTables = sTables + "tdPurchaseOrders po ";
            sTables = sTables + "INNER JOIN tdSuppliers s ON s.SupplierID=po.SupplierID ";
            sTables = sTables + "LEFT JOIN tdAttributeValues av ON av.EntityID=4000 and av.RecordID=po.OrderID ";
            sTables = sTables + "LEFT JOIN tdAddresses da ON da.AddressID=po.DeliveryAddressID ";
            sTables = sTables + "LEFT JOIN tdPurchaseOrderStates pos ON pos.StateID=po.ManualOrderState ";
            // Only the payment row with IsDefault=-1 is joined, so PaymentConditionID reflects the
            // default payment. Orders without one read an empty value.
            sTables = sTables + "LEFT JOIN tdPurchaseOrderPayments popay ON po.OrderID=popay.OrderID and popay.IsDefault=-1 ";
            #endregion

            // Orders come back sorted by date, then by number. sClause may be empty, and then no
            // filter is applied.
            Recordset rstPurchaseOrders = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, "", "po.OrderDate, po.OrderNumber", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // All Specified flags on the result are set to true, so a returned order can be sent
            // straight back into an update without losing its completion flags or delivery date.
            while (!rstPurchaseOrders.EOF)
            {
                #region Beleg
                //Beleg
                PurchaseOrder oPurchaseOrder = new PurchaseOrder
                {
                    OrderID = rstPurchaseOrders.get_Item("OrderID").lValue
                    ,
                    OrderNumber = rstPurchaseOrders.get_Item("OrderNumber").sValue
                    ,
                    ShipmentCondition = rstPurchaseOrders.get_Item("ShipmentCondition").sValue
                    ,
                    DeliveryCondition = rstPurchaseOrders.get_Item("DeliveryCondition").sValue
                    ,
                    PaymentConditionID = rstPurchaseOrders.get_Item("PaymentCondition").lValue
                    ,
                    CurrUnit = rstPurchaseOrders.get_Item("CurrUnit").sValue
                    ,
                    BookingDate = rstPurchaseOrders.get_Item("BookingDate").dtValue
                    ,
                    OrderDate = rstPurchaseOrders.get_Item("OrderDate").dtValue
                    ,
                    OrderTypeID = rstPurchaseOrders.get_Item("OrderType").lValue
                    ,
                    OrderTypeInitials = rstPurchaseOrders.get_Item("OrderTypeInitials").sValue
                    ,
                    OrderTypeDesc = rstPurchaseOrders.get_Item("OrderTypeDesc").sValue
                    ,
                    DefaultWarehouse = rstPurchaseOrders.get_Item("DefaultWarehouse").lValue
                    ,
                    //Manuelle Lieferstatus
                    ManualOrderStateID = rstPurchaseOrders.get_Item("StateID").lValue
                    ,
                    ManualOrderStateDesc = rstPurchaseOrders.get_Item("StateDesc").sValue
                    ,
                    ReferenceOrderID = rstPurchaseOrders.get_Item("ReferenceOrderID").lValue
                    ,
                    ReferenceOrderNumber = rstPurchaseOrders.get_Item("ReferenceOrderNumber").sValue
                    ,
                    ReferenceSign = rstPurchaseOrders.get_Item("ReferenceSign").sValue
                    ,
                    DivisionNr = rstPurchaseOrders.get_Item("DivisionNr").lValue
                    ,
                    ReferenceText = rstPurchaseOrders.get_Item("ReferenceText").sValue
                    ,
                    MemoText = rstPurchaseOrders.get_Item("MemoText").sValue
                    ,
                    OrderCompleted = rstPurchaseOrders.get_Item("OrderCompleted").bValue
                    ,
                    OrderCompleted1 = rstPurchaseOrders.get_Item("OrderCompleted1").bValue
                    ,
                    //Specified
                    OrderCompletedSpecified = true
                    ,
                    OrderCompleted1Specified = true
                    ,
                    UserInitials = rstPurchaseOrders.get_Item("UserName").sValue
                    ,
                    DeliveryDate = rstPurchaseOrders.get_Item("DeliveryDate").dtValue
                    ,
                    DeliveryDateSpecified = true
                    ,
                    Matchcode = rstPurchaseOrders.get_Item("Matchcode").sValue
                    ,
                    Language = rstPurchaseOrders.get_Item("Language").sValue
                    ,
                    WeightSum = rstPurchaseOrders.get_Item("WeightSum").cValue
                    ,
                    ContactID = rstPurchaseOrders.get_Item("ContactID").lValue
                    ,
                    OrderSum = rstPurchaseOrders.get_Item("OrderSum").cValue
                    ,
                    OrderSumGross = rstPurchaseOrders.get_Item("OrderSumGross").cValue
                    ,
                    TaxSum = rstPurchaseOrders.get_Item("TaxSum").cValue
                    ,
                    PriceType = (DataTypes.PublicEnums.wfEnumPriceType)rstPurchaseOrders.get_Item("PriceType").lValue
                    ,
                    Supplier = new Supplier
                        {
                            SupplierID = rstPurchaseOrders.get_Item("SupplierID").lValue
                            ,
                            SupplierNumber = rstPurchaseOrders.get_Item("SupplierNumber").sValue
                        }
                    ,
                    DeliveryAddress = new Address()
                        {
                            AddressID = rstPurchaseOrders.get_Item("AddressID").lValue
                            ,
                            AddressNumber = rstPurchaseOrders.get_Item("AddressNumber").sValue
                            ,
                            Name1 = rstPurchaseOrders.get_Item("Name1").sValue
                            ,
                            Name1Specified = true
                            ,
                            Name2 = rstPurchaseOrders.get_Item("Name2").sValue
                            ,
                            Name2Specified = true
                            ,
                            Street = rstPurchaseOrders.get_Item("Street").sValue
                            ,
                            StreetSpecified = true
                            ,
                            Street2 = rstPurchaseOrders.get_Item("Street2").sValue
                            ,
                            Street2Specified = true
                            ,
                            PostalCode = rstPurchaseOrders.get_Item("PostalCode").sValue
                            ,
                            PostalCodeSpecified = true
                            ,
                            City = rstPurchaseOrders.get_Item("City").sValue
                            ,
                            CitySpecified = true
                            ,
                            Country = rstPurchaseOrders.get_Item("Country").sValue
                            ,
                            CountrySpecified = true
                            ,
                            ContactName = rstPurchaseOrders.get_Item("ContactName").sValue
                            ,
                            ContactNameSpecified = true
                        }
                };
                //Positionen
                #region Fields
                string sFieldsPos = string.Empty;
                // Quantity is the variant quantity when a variant row exists, otherwise the
                // position quantity.
                sFieldsPos = sFieldsPos + "pop.OrderPosID, p.ProductID, p.ProductNumber, popv.VariantID" +
                                          ", pop.Price, pop.PriceS, pop.Discount" +
                                          ", pop.DiscountS, COALESCE(popv.Quantity, pop.Quantity) AS Quantity, pop.TaxKey" +
                                          ", pop.TaxKey, pop.PosType, pop.Name1" +
                                          ", pop.Name2, pop.WarehouseID, pop.PosText" +
                                          ", pop.PosCompleted, pop.PosCompleted1, pop.DeliveryDate";
                #endregion
                #region Tables
                string sTablesPos = string.Empty;
                // The LEFT JOIN to the variants table returns one row per variant, so a position
                // with several variants appears several times in the list.
                sTablesPos = "tdPurchaseOrderPos pop LEFT JOIN tdProducts p ON p.ProductID=pop.ProductID LEFT JOIN tdPurchaseOrderPosVariants popv ON popv.OrderPosID=pop.OrderPosID";
                #endregion
                // One query per order. No sort order is given, so positions come back in whatever
                // order the database returns.
                string sClausePos = "pop.OrderID=" + rstPurchaseOrders.get_Item("OrderID").lValue;
                Recordset rstPurchaseOrderPositions = DataMethods.grsGetDBRecordset(oClientInfo, sFieldsPos, sTablesPos, sClausePos, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                while (!(rstPurchaseOrderPositions.EOF))
                {
                    PurchaseOrderPosition oPosition = new PurchaseOrderPosition
                    {
                        OrderPosID = rstPurchaseOrderPositions.get_Item("OrderPosID").lValue
                        ,
                        ProductID = rstPurchaseOrderPositions.get_Item("ProductID").lValue
                        ,
                        ProductNumber = rstPurchaseOrderPositions.get_Item("ProductNumber").sValue
                        ,
                        VariantID = rstPurchaseOrderPositions.get_Item("VariantID").lValue
                        ,
                        Price = rstPurchaseOrderPositions.get_Item("Price").cValue
                        ,
                        Quantity = rstPurchaseOrderPositions.get_Item("Quantity").cValue
                        ,
                        PriceS = rstPurchaseOrderPositions.get_Item("PriceS").cValue
                        ,
                        Discount = rstPurchaseOrderPositions.get_Item("Discount").cValue
                        ,
                        DiscountS = rstPurchaseOrderPositions.get_Item("DiscountS").cValue
                        ,
                        TaxKey = rstPurchaseOrderPositions.get_Item("TaxKey").lValue
                        ,
                        PosType = rstPurchaseOrderPositions.get_Item("PosType").lValue
                        ,
                        Name1 = rstPurchaseOrderPositions.get_Item("Name1").sValue
                        ,
                        Name2 = rstPurchaseOrderPositions.get_Item("Name2").sValue
                        ,
                        WarehouseID = rstPurchaseOrderPositions.get_Item("WarehouseID").lValue
                        ,
                        PosText = rstPurchaseOrderPositions.get_Item("PosText").sValue
                        ,
                        PosCompleted = rstPurchaseOrderPositions.get_Item("PosCompleted").bValue
                        ,
                        PosCompleted1 = rstPurchaseOrderPositions.get_Item("PosCompleted1").bValue
                        ,
                        //Specified
                        PosCompletedSpecified = true
                        ,
                        PosCompleted1Specified = true
                        ,
                        DeliveryDate = rstPurchaseOrderPositions.get_Item("DeliveryDate").dtValue
                        ,
                        DeliveryDateSpecified = true
                    };

                    oPurchaseOrder.PurchaseOrderPositions.Add(oPosition);
                    rstPurchaseOrderPositions.MoveNext();
                }

                //Attribute
                if (aAttributeNames.Count > 0)
                {
                    // Each attribute is read from its Attr_ column and returned under its plain
                    // name. Empty values are left out.
                    foreach (string sAttributeName in aAttributeNames)
                    {
                        string sValue = rstPurchaseOrders.get_Item("Attr_" + sAttributeName).sValue;
                        if (sValue.Length > 0)
                        {
                            oPurchaseOrder.Attributes.Add(new Attribute(sAttributeName, sValue));
                        }
                    }
                }

                #endregion

                SoapAPITools.gProcessDelay(oClientInfo);

                oPurchaseOrders.Add(oPurchaseOrder);

                rstPurchaseOrders.MoveNext();
            }

            return oPurchaseOrders;
        }

        /// <summary>
        /// Errors: 1 for an ID of 0 or less, 2 for an unknown order, 3 when follow-up orders exist,
        /// 4 when deletion fails, 5 for an exception. On success ResponseCode is left as the caller
        /// set it.
        /// </summary>
        public static ResponseDeletePurchaseOrder goDeletePurchaseOrder(ClientInfo oClientInfo, int lOrderID, ResponseDeletePurchaseOrder oRes)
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

                //Prüfen, ob der übergebene Beleg existiert
                if (!DataMethods.gbDBExists(oClientInfo, "OrderID", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "2";
                    oRes.ErrMsg = "Der übergebene Beleg existiert nicht";
                    return oRes;
                }

                //Wenn es Nachfolgebelege gibt, dann kann der Beleg nicht gelöscht werden
                if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdPurchaseOrders", "ReferenceOrderID=" + lOrderID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    // Any order whose ReferenceOrderID points at this one blocks deletion. The
                    // follow-up orders have to be deleted first.
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "3";
                    oRes.ErrMsg = "Der Beleg konnte nicht gelöscht werden, da Nachfolgebelege existieren";
                    return oRes;
                }

                //Löschen des Beleges
                if (!(PurchaseOrderMethodsT.gbDeletePurchaseOrder(oClientInfo, lOrderID)))
                {
                    // The detail text is taken from the client's error collection, which the
                    // delete call is expected to fill.
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "4";
                    oRes.ErrMsg = "Fehler beim Löschen des Belegs: " + oClientInfo.oErrors.sErrText();
                }
            }
            catch (Exception exc)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "5";
                oRes.ErrMsg = "Fehler beim Löschen des Belegs";
                oClientInfo.LogSysEvent("SoapAPI - goDeletePurchaseOrder: " + exc.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return oRes;
        }

        /// <summary>
        /// Builds an IN clause from the reference IDs. If they come back as "12,15", the clause is
        /// "po.OrderID IN (12,15)". An empty result becomes "-1", so the SQL stays valid and
        /// matches no order unless one has ID -1.
        /// </summary>
        private static string msGetReferenceOrderClause(ClientInfo oClientInfo, int lOrderID)
        {
            string sOrderIDs = TalsaLor.Purchase.Orders.PurchaseOrderTools.gsGetAllReferenceOrders(oClientInfo, lOrderID);

            if (string.IsNullOrEmpty(sOrderIDs)) sOrderIDs = "-1";

            string sClause = "po.OrderID IN (" + sOrderIDs + ")";
            return sClause;
        }

        /// <summary>
        /// An ID of 0 clears the delivery address: the stored ID is reset and all address fields
        /// are set to empty strings. Otherwise the address row supplies seven fields, and the ID is
        /// stored after they are copied. A missing row returns false and leaves the order
        /// unchanged.
        /// </summary>
        public static bool gbSetDeliveryAddressID(ClientInfo oClientInfo, dorrador.TalsaLor.Purchase.Orders.PurchaseOrder oPurchaseOrder, int lAddressID)
        {
            bool bRet = false;

            if (lAddressID == 0)
            {
                //Reset
                oPurchaseOrder.oMember.set_Prop("DeliveryAddressID", lAddressID);
                bRet = PurchaseOrderMethods.gbSetDeliveryAddress(oClientInfo, oPurchaseOrder, "", "", "", "", "", "", "");
                return bRet;
            }
            else
            {
                Recordset rstAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lAddressID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!rstAddress.EOF)
                {
                    bRet =
                        PurchaseOrderMethods.gbSetDeliveryAddress
                        (
                        oClientInfo
                        , oPurchaseOrder
                        , rstAddress.get_Fields("Name1").sValue
                        , rstAddress.get_Fields("Name2").sValue
                        , rstAddress.get_Fields("Street").sValue
                        , rstAddress.get_Fields("Street2").sValue
                        , rstAddress.get_Fields("PostalCode").sValue
                        , rstAddress.get_Fields("City").sValue
                        , rstAddress.get_Fields("Country").sValue
                        );
                    rstAddress.Close();
                    // The ID is stored whatever gbSetDeliveryAddress returned; that result is only
                    // passed back to the caller.
                    oPurchaseOrder.oMember.set_Prop("DeliveryAddressID", lAddressID);
                }
                else
                {
                    bRet = false;
                }

                return bRet;
            }
        }

        /// <summary>
        /// Checks order and lock type (codes 1 to 4), rejects a lock that is already set (5), then
        /// inserts a row into tdPurchaseOrderLocks directly. No business object, event or explicit
        /// transaction is involved. On success ResponseCode is left untouched.
        /// </summary>
        public static ResponseAddPurchaseOrderLock goAddPurchaseOrderLock(ClientInfo oClientInfo, int lOrderID, int lLockTypeID, ResponseAddPurchaseOrderLock oRes)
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

                //Prüfen, ob der übergebene Beleg existiert
                if (!DataMethods.gbDBExists(oClientInfo, "OrderID", "tdPurchaseOrders", "OrderID=" + lOrderID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "3";
                    oRes.ErrMsg = "Der übergebene Beleg existiert nicht";
                    return oRes;
                }

                //Prüfen, ob die Belegsperre existiert
                if (!DataMethods.gbDBExists(oClientInfo, "LockTypeID", "tdPurchaseOrderLockTypes", "LockTypeID=" + lLockTypeID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "4";
                    oRes.ErrMsg = "Die übergebene Belegsperre existiert nicht";
                    return oRes;
                }

                //Prüfen, ob die Belegsperre bereits existiert, und doppelt vergeben werden soll, oder ob die Belegsperre erst noch zum Beleg hinzugefügt werden muss.
                if (DataMethods.gbDBExists(oClientInfo, "OrderID", "tdPurchaseOrderLocks", "OrderID=" + lOrderID.ToString() + " AND LockType=" + lLockTypeID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    oRes.ResponseCode = "ERROR";
                    oRes.ErrCode = "5";
                    oRes.ErrMsg = "Die Belegsperre ist bereits gesetzt";
                    return oRes;
                }

                //Belegsperre hinzufügen
                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdPurchaseOrderLocks (OrderID,LockType) VALUES (" + lOrderID.ToString() + "," + lLockTypeID.ToString() + ")");
            }
            catch (Exception exc)
            {
                oRes.ResponseCode = "ERROR";
                oRes.ErrCode = "6";
                oRes.ErrMsg = "Fehler beim Setzen der Belegsperre";
                oClientInfo.LogSysEvent("SoapAPI - goAddPurchaseOrderLock: " + exc.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }

            return oRes;
        }

        #region UDF
        /// <summary>
        /// PDF des Auftrags-Rückgabe des PDF Byte Array
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lOrderID"></param>
        /// <param name="lFormID"></param>
        /// <returns></returns>
        public static ResponsePurchaseOrderPDF gabGetOrderPDF(ClientInfo oClientInfo, int lOrderID, int lFormID, int lSmartReportID)
        {
            // Builds its own response instead of receiving one. Errors appear only as a translated
            // or exception ErrMsg; ResponseCode and ErrCode are never set, and PDF stays null.
            PurchaseOrderPDF oPDF = new PurchaseOrderPDF();
            ResponsePurchaseOrderPDF oResponsePDF = new ResponsePurchaseOrderPDF();
            byte[] abPDF = null;

            try
            {
                if (lOrderID > 0)
                {
                    // When neither a form nor a smart report is given, the print defaults are
                    // tried in order: order form, then confirmation, then delivery note. The first
                    // non-empty result is used.
                    if (lFormID.Equals(0) && lSmartReportID.Equals(0)) //Formular wurde nicht übergeben: Druckvorschlag aus den Stammdaten 
                    {
                        string sForms = PrintServices.ToolFunctions.gsGetFormsToPrint(oClientInfo, lOrderID.ToString(), "PurchaseOrders", false, PrintServices.ToolFunctions.wfEnumPrintFormTypes.wfFormTypeOrderForm, true);
                        if (sForms == "")
                        {
                            sForms = PrintServices.ToolFunctions.gsGetFormsToPrint(oClientInfo, lOrderID.ToString(), "PurchaseOrders", false, PrintServices.ToolFunctions.wfEnumPrintFormTypes.wfFormTypeConfirmation, true);
                        }
                        if (sForms == "")
                        {
                            sForms = PrintServices.ToolFunctions.gsGetFormsToPrint(oClientInfo, lOrderID.ToString(), "PurchaseOrders", false, PrintServices.ToolFunctions.wfEnumPrintFormTypes.wfFormTypeDeliveryNote, true);
                        }
                        string sFormID = sForms;
                        // With several forms separated by ";", only the first is used. For
                        // example, "12;15" gives "12". An empty first entry leaves the whole
                        // string in place.
                        if (sForms.Contains(";"))
                        {
                            string[] asForms = sForms.Split(';');
                            if (asForms[0] != "")
                                sFormID = asForms[0];
                        }
                        if (sFormID == "")
                        {
                            oResponsePDF.ErrMsg = Dictionary.gsTranslate(oClientInfo,"Die Formularvariante konnte nicht ermittelt werden. Bitte prüfen Sie die Druckvorgaben.");
                            return oResponsePDF;
                        }
                        // An "SR" prefix selects a smart report: "SR7" sets lSmartReportID to 7,
                        // while "12" sets lFormID to 12.
                        if(sFormID.gsLeft(2)=="SR")
                        {
                            lSmartReportID = DataTypeFunctions.glCInt(sFormID.Substring(2));
                        }
                        else
                        {
                            lFormID = DataTypeFunctions.glCInt(sFormID);
                        }
                        
                    }
                    // Explicit lFormID and lSmartReportID values are passed through unchanged.
                    // Only the 0/0 case above derives them.
                    abPDF = FrontendApp.Print.ToolFunctions.gabCreateOrderPDF(oClientInfo, lOrderID, lFormID, FrontendApp.Print.ToolFunctions.wfEnumOrderType.wfOrderTypePurchase, true, lSmartReportID);
                }
                else
                {
                    // A missing order ID only sets ErrMsg; the response still carries a
                    // PurchaseOrderPDF object whose PDF is null.
                    oResponsePDF.ErrMsg = Dictionary.gsTranslate(oClientInfo, "Das Pflichtfeld [OrderID] wurde nicht gesetzt");
                }
            }
            catch (Exception exc)
            {
                oResponsePDF.ErrMsg = exc.Message;
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                oClientInfo.LogSysEvent("SoapAPI - gabGetOrderPDF: " + exc.Message, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }


            oPDF.PDF = abPDF;
            oResponsePDF.PurchaseOrderPDF = oPDF;
            return oResponsePDF;
        }
        #endregion

        /// <summary>
        /// Chooses how moSavePurchaseOrder treats positions. Update flags all existing ones as
        /// deleted first. Process does so only when positions are sent, and then matches them by
        /// ReferencePosID. Create only adds new positions.
        /// </summary>
        private enum OrderMethod
        {
            CreatePurchaseOrder,
            UpdatePurchaseOrder,
            ProcessPurchaseOrder
        }
    }
}
