/*
 * Builds purchase orders from selected positions of a sales order, builds a sales order from a
 * purchase order, and appends sales positions to an existing purchase order. The overload chain of
 * gsCreatePurchaseOrder fills in defaults and ends in one worker. That worker loads the sales
 * order, raises a cancellable before-event, copies header data, turns each selected sales position
 * into a purchase position, raises an after-event for each position and one for the order, saves,
 * and can then mark and resave the source positions. gsCreateMultiplePurchaseOrders groups
 * positions by each product's main supplier and calls that worker once per supplier. The
 * sales-from-purchase pair builds the order first and saves it as a separate step, and
 * gbAddSalesPosToPurchase repeats the position conversion against a loaded purchase order.
 */
namespace dorrador.TalsaLor.Sales.OrderTools
{
    using System;
    using dorrador.TalsaLor.Purchase.Orders;
    using dorrador.TalsaLor.Sales.Orders;
    using dorrador.Sys.Data;
    using dorrador.Sys.Main;
    using dorrador.Sys.Tools;

    /// <summary>
    /// Holds only static methods and keeps no state between calls; each method loads the orders it
    /// needs through oClientInfo and returns its result or records errors.
    /// </summary>
    public class PurchaseOrder
    {
        /// <summary>
        /// Maps the flag to the integer delivery-address mode: true becomes 1, which uses the sales
        /// order's main address, and false becomes 0, which sets no separate delivery address.
        /// </summary>
        public static string gsCreatePurchaseOrder(ClientInfo oClientInfo, int lOrderID, int lSupplierID, string sPositions, bool bDifferentShip, ref string sErrMessage)
        {
            int lDifferentShip;
            lDifferentShip = 0;
            if (bDifferentShip)
            {
                lDifferentShip = 1;
            }
            return gsCreatePurchaseOrder(oClientInfo, lOrderID, lSupplierID, sPositions, lDifferentShip, ref sErrMessage);
        }

        /// <summary>
        /// Uses order type 2 when the caller gives no order type.
        /// </summary>
        public static string gsCreatePurchaseOrder(ClientInfo oClientInfo, int lOrderID, int lSupplierID, string sPositions, int lDifferentShip, ref string sErrMessage)
        {
            return gsCreatePurchaseOrder(oClientInfo, lOrderID, lSupplierID, sPositions, lDifferentShip, ref sErrMessage, 2);
        }

        /// <summary>
        /// Leaves combinations unresolved by default.
        /// </summary>
        public static string gsCreatePurchaseOrder(ClientInfo oClientInfo, int lOrderID, int lSupplierID, string sPositions, int lDifferentShip, ref string sErrMessage, int lOrderType)
        {
            return gsCreatePurchaseOrder(oClientInfo, lOrderID, lSupplierID, sPositions, lDifferentShip, ref sErrMessage, lOrderType, false);
        }

        /// <summary>
        /// By default the sales positions are not marked as completed after the purchase order is
        /// saved.
        /// </summary>
        public static string gsCreatePurchaseOrder(ClientInfo oClientInfo, int lOrderID, int lSupplierID, string sPositions, int lDifferentShip, ref string sErrMessage, int lOrderType, bool bResolveCombinations)
        {
            return gsCreatePurchaseOrder(oClientInfo, lOrderID, lSupplierID, sPositions, lDifferentShip, ref sErrMessage, lOrderType, bResolveCombinations, false);
        }

        /// <summary>
        /// By default the sales unit and quantity are copied unchanged instead of being converted
        /// to the purchase unit.
        /// </summary>
        public static string gsCreatePurchaseOrder(ClientInfo oClientInfo, int lOrderID, int lSupplierID, string sPositions, int lDifferentShip, ref string sErrMessage, int lOrderType, bool bResolveCombinations, bool bSetCompleted)
        {
            return gsCreatePurchaseOrder(oClientInfo, lOrderID, lSupplierID, sPositions, lDifferentShip, ref sErrMessage, lOrderType, bResolveCombinations, bSetCompleted, false);
        }

        /// <summary>
        /// Returns "OrderNumber;PurchaseOrderID" on success, or an empty string with sErrMessage
        /// set. sPositions is a semicolon-separated list of sales OrderPosID values. lDifferentShip
        /// selects the delivery address: 0 none, 1 the sales order's main address, 2 its
        /// SA-prefixed delivery address. Every failure before the save returns "" without saving
        /// anything here.
        /// </summary>
        public static string gsCreatePurchaseOrder(ClientInfo oClientInfo, int lOrderID, int lSupplierID, string sPositions, int lDifferentShip, ref string sErrMessage, int lOrderType, bool bResolveCombinations, bool bSetCompleted, bool bPurchaseUnits)
        {
            dorrador.TalsaLor.Purchase.Orders.PurchaseOrder origin;
            PurchaseOrderPos pos;
            SalesOrder order;
            bool bAddressSet;
            bool bFound;
            bool bAdded;
            string[] positionIDs;
            int lLastIndex;
            int lIndex;
            int lNewStateMode;
            int lPurchaseOrderID;
            DynamicObject afterParams;
            // Set only when a non-hyphenated position is marked completed; it decides whether the
            // sales order is written back after the purchase order has been saved.
            bool bResolveDeleted = false;
            // An order type of 0 is treated the same as the default type 2 used by the shorter
            // overloads.
            if (lOrderType == 0)
            {
                lOrderType = 2;
            }
            order = new SalesOrder();
            // The source sales order must load; otherwise nothing is created and a translated
            // message is returned in sErrMessage.
            if (!order.gbLoad(oClientInfo, lOrderID, false))
            {
                sErrMessage = Dictionary.gsTranslate(oClientInfo, "Ursprungsbeleg konnte nicht geladen werden.");
                return "";
            }
            // Combinations are resolved on the loaded order before the event and before position
            // matching, so both see the resolved positions.
            if (bResolveCombinations)
            {
                SalesOrderPosMethods.gbResolveCombinations(oClientInfo, order, true);
            }
            // Handlers of the before-event receive the loaded sales order and all call arguments.
            // They can veto the creation by setting Cancel and can supply the message through
            // ErrMessage.
            DynamicObject beforeParams = new DynamicObject();
            beforeParams.set_Prop("OrderOrigin", order);
            beforeParams.set_Prop("SupplierID", lSupplierID);
            beforeParams.set_Prop("Positions", sPositions);
            beforeParams.set_Prop("OrderType", lOrderType);
            beforeParams.set_Prop("SetCompleted", bSetCompleted);
            beforeParams.set_Prop("DifferentShip", lDifferentShip);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesOrder", "CreatePurchaseOrder", "", beforeParams);
            // On a veto the handler's ErrMessage, which may be empty, is returned unchanged, and
            // no purchase order is created.
            if (beforeParams.get_bProp("Cancel", false))
            {
                sErrMessage = beforeParams.get_sProp("ErrMessage", "");
                return "";
            }
            // Creates the purchase order object in memory for the supplier and order type; a null
            // result stops the method.
            origin = PurchaseOrderMethods2.goCreatePurchaseOrder(oClientInfo, lOrderType, "", lSupplierID, false);
            if (origin == null)
            {
                sErrMessage = Dictionary.gsTranslate(oClientInfo, "Bestellung konnte nicht erzeugt werden.");
                return "";
            }
            // A trailing separator is stripped so that the split does not produce an empty last
            // entry, e.g. "5;7;" becomes "5;7" and splits into "5" and "7".
            if (StringFunctions.Right(sPositions, 1) == ";")
            {
                sPositions = StringFunctions.Mid(sPositions, 1, StringFunctions.Len(sPositions) - 1);
            }
            positionIDs = StringFunctions.Split(sPositions, ";");
            // The supplier is set again on the new order through gbSetSupplier, and a failure
            // there aborts the whole operation.
            if (!PurchaseOrderMethods.gbSetSupplier(oClientInfo, origin, lSupplierID))
            {
                sErrMessage = Dictionary.gsTranslate(oClientInfo, "Lieferant konnte nicht gesetzt werden.");
                return "";
            }
            if (lDifferentShip == 1)
            {
                // Mode 1 copies the sales order's main name, street, city, country and contact
                // fields into the purchase delivery address.
                bAddressSet = PurchaseOrderMethods.gbSetDeliveryAddress(oClientInfo, origin, order.oMember.get_sProp("Name1", ""), order.oMember.get_sProp("Name2", ""), order.oMember.get_sProp("Street", ""), order.oMember.get_sProp("Street2", ""), order.oMember.get_sProp("PostalCode", ""), order.oMember.get_sProp("City", ""), order.oMember.get_sProp("Country", ""), order.oMember.get_lProp("ContactID", 0), order.oMember.get_sProp("ContactName", ""));
                // DeliveryAddressID is assigned before the result of gbSetDeliveryAddress is
                // checked, so it is already set on the in-memory order when that check fails.
                origin.oMember.set_Prop("DeliveryAddressID", order.oMember.get_lProp("AddressID", 0));
                if (!bAddressSet)
                {
                    sErrMessage = Dictionary.gsTranslate(oClientInfo, "Abweichende Lieferadresse konnte nicht angelegt werden.");
                    return "";
                }
            }
            else if (lDifferentShip == 2)
            {
                // Mode 2 uses the SA-prefixed delivery-address fields and DeliveryAddressID of the
                // sales order instead of its main address fields.
                bAddressSet = PurchaseOrderMethods.gbSetDeliveryAddress(oClientInfo, origin, order.oMember.get_sProp("SAName1", ""), order.oMember.get_sProp("SAName2", ""), order.oMember.get_sProp("SAStreet", ""), order.oMember.get_sProp("SAStreet2", ""), order.oMember.get_sProp("SAPostalCode", ""), order.oMember.get_sProp("SACity", ""), order.oMember.get_sProp("SACountry", ""), order.oMember.get_lProp("SAContactID", 0), order.oMember.get_sProp("SAContactName", ""));
                origin.oMember.set_Prop("DeliveryAddressID", order.oMember.get_lProp("DeliveryAddressID", 0));
                if (!bAddressSet)
                {
                    sErrMessage = Dictionary.gsTranslate(oClientInfo, "Abweichende Lieferadresse konnte nicht angelegt werden.");
                    return "";
                }
            }
            // Setting 1 always copies the sales reference text. Setting 0 copies it only when a
            // delivery-address mode is active. Any other value never copies it.
            int lTransferReferenceText = GeneralProperties.glGetGeneralProperty(oClientInfo, "PurchaseOrders_TransferSalesReferenceText", null, 0, 0);
            if (lTransferReferenceText == 1 || (lTransferReferenceText == 0 && lDifferentShip != 0))
            {
                origin.oMember.set_Prop("ReferenceText", order.oMember.get_sProp("ReferenceText", ""));
            }
            // Shipment and delivery conditions are taken over only when the goods go to a separate
            // delivery address; otherwise the purchase order keeps the conditions it already has.
            if (lDifferentShip != 0)
            {
                origin.oMember.set_Prop("ShipmentCondition", order.oMember.get_sProp("ShipmentCondition", ""));
                origin.oMember.set_Prop("DeliveryCondition", order.oMember.get_sProp("DeliveryCondition", ""));
            }
            // The header delivery date starts as the sales date and may be overwritten just below
            // depending on Sales_CalcDeliveryDatesPurchaseSales.
            origin.oMember.set_Prop("DeliveryDate", order.oMember.get_dtProp("DeliveryDate", new DateTime(0L)));
            origin.oMember.set_Prop("ProjectID", order.oMember.get_lProp("ProjectID", 0));
            // The sales order number is used as the main reference only when OrderState is above
            // 0.
            if (order.oMember.get_lProp("OrderState", 0) > 0)
            {
                origin.oMember.set_Prop("MainReferenceNumber", order.oMember.get_sProp("OrderNumber", ""));
            }
            origin.oMember.set_Prop("SupportCaseID", order.oMember.get_lProp("SupportCaseID", 0));
            // Selects attribute names that have a target row for entity 3000 and one for entity
            // 4000; only attributes registered for both are copied at header level.
            Recordset rsAttributes = DataMethods.grsGetDBRecordset(oClientInfo, "AttributeName", "tdAttributes a", "EXISTS(SELECT * from tdAttributeTargets t1 WHERE a.AttributeName=t1.AttributeName AND t1.AttributeEntity=3000)  AND EXISTS(SELECT * from tdAttributeTargets t1 WHERE a.AttributeName=t1.AttributeName AND t1.AttributeEntity=4000)", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
            while (!rsAttributes.EOF)
            {
                string sAttributeValue;
                // Empty values are skipped, so an attribute the purchase order already carries is
                // never overwritten with an empty string.
                sAttributeValue = order.oMember.get_sProp("Attribute_" + rsAttributes.get_Item(0).sValue, "");
                if (sAttributeValue.bIsNotNullOrEmpty())
                {
                    origin.oMember.set_Prop("Attribute_" + rsAttributes.get_Item(0).sValue, sAttributeValue);
                }
                rsAttributes.MoveNext();
            }
            // Read once here; the same setting also controls each position's delivery date inside
            // the loop below.
            int lCalcDeliveryDates = GeneralProperties.glGetGeneralProperty(oClientInfo, "Sales_CalcDeliveryDatesPurchaseSales", null, 0, 0);
            // Modes 4 and 5 replace the header delivery date with the client's booking date.
            if ((lCalcDeliveryDates == 4) || (lCalcDeliveryDates == 5))
            {
                origin.oMember.set_Prop("DeliveryDate", oClientInfo.oClientProperties.dtBookingDate);
            }
            // Mode 6 keeps the sales date but never lets it fall before the booking date, e.g. a
            // sales date of the 3rd with a booking date of the 5th becomes the 5th.
            if (lCalcDeliveryDates == 6)
            {
                if (origin.oMember.get_dtProp("DeliveryDate", new DateTime(0L)) < oClientInfo.oClientProperties.dtBookingDate)
                {
                    origin.oMember.set_Prop("DeliveryDate", oClientInfo.oClientProperties.dtBookingDate);
                }
            }
            // Every sales position is visited, including unselected ones, because hyphenated
            // positions are flagged at the end of each pass whether or not they were selected.
            foreach (SalesOrderPos current in order.Positions)
            {
                bFound = false;
                lLastIndex = BasicFunctions.UBound(positionIDs);
                lIndex = 0;
                // A linear search through the requested IDs, using string comparison of
                // OrderPosID; the cost grows with positions times IDs.
                while (lIndex <= lLastIndex)
                {
                    if (current.oMember.get_sProp("OrderPosID", "") != positionIDs[lIndex])
                    {
                        lIndex++;
                        continue;
                    }
                    bFound = true;
                    break;
                }
                if (bFound)
                {
                    pos = new PurchaseOrderPos();
                    // The purchase position is created with the sales PosType cast directly to the
                    // purchase position enum, so both enums must share numeric values.
                    pos.gbNew(oClientInfo, (dorrador.TalsaLor.Purchase.Orders.PublicEnums.wfEnumPurchasePosTypes)current.oMember.get_lProp("PosType", 0));
                    // Position types 1 and 2 take the product path. Every other type goes to the
                    // else branch below, which copies all properties.
                    if ((current.oMember.get_lProp("PosType", 0) == 1) || (current.oMember.get_lProp("PosType", 0) == 2))
                    {
                        // The product is set first so that the purchase position has its product
                        // unit before unit conversion, quantity and text handling read it.
                        PurchaseOrderPosMethods.gbSetProduct(oClientInfo, origin, pos, current.oMember.get_lProp("ProductID", 0), true);
                        pos.oMember.set_Prop("QuantityFormulaValues", current.oMember.get_sProp("QuantityFormulaValues", ""));
                        if (bPurchaseUnits)
                        {
                            decimal cBaseQuantity;
                            decimal cPurchaseQuantity;
                            cPurchaseQuantity = 0.0M;
                            cBaseQuantity = 0.0M;
                            // Converts the sales quantity from the sales unit to the purchase unit
                            // that gbSetProduct placed on the new position, then converts that
                            // result back to base units for comparison.
                            dorrador.TalsaLor.Base.ProductUnits.ProductUnit.gbConvertUnitToUnit(oClientInfo, current.oMember.get_cProp("Quantity", 0.0M), current.oMember.get_sProp("Unit", ""), current.oMember.get_lProp("ProductID", 0), ref cPurchaseQuantity, current.oMember.get_sProp("BaseUnit", ""), pos.oMember.get_sProp("Unit", ""));
                            dorrador.TalsaLor.Base.ProductUnits.ProductUnit.gbConvertToBaseUnit(oClientInfo, cPurchaseQuantity, pos.oMember.get_sProp("Unit", ""), current.oMember.get_lProp("ProductID", 0), ref cBaseQuantity);
                            // If the converted purchase quantity covers less than the sales base
                            // quantity, it is raised by one step at the position's decimal
                            // precision, e.g. 3 boxes holding 9 base units against 10 needed
                            // becomes 4 at 0 decimals.
                            if (cBaseQuantity < current.oMember.get_cProp("BaseQuantity", 0.0M))
                            {
                                // Only precisions 0 to 4 get a step; any other QuantityDecimals
                                // value leaves the converted quantity unchanged.
                                switch (pos.oMember.get_lProp("QuantityDecimals", 0))
                                {
                                    case 0:
                                        cPurchaseQuantity += 1.0M;
                                        break;

                                    case 1:
                                        cPurchaseQuantity += 0.1M;
                                        break;

                                    case 2:
                                        cPurchaseQuantity += 0.01M;
                                        break;

                                    case 3:
                                        cPurchaseQuantity += 0.001M;
                                        break;

                                    case 4:
                                        cPurchaseQuantity += 0.0001M;
                                        break;
                                }
                            }
                            pos.oMember.set_Prop("Quantity", cPurchaseQuantity);
                        }
                        else
                        {
                            // Without purchase units the sales unit and quantity are carried over
                            // unchanged.
                            PurchaseOrderPosMethods.gbSetProductUnit(oClientInfo, origin, pos, current.oMember.get_sProp("Unit", ""));
                            pos.oMember.set_Prop("Quantity", current.oMember.get_cProp("Quantity", 0.0M));
                        }
                        // Every property whose name begins with "attribute_", in any letter case,
                        // is copied whether or not it is registered for purchase positions.
                        foreach (DynamicObjectProperty posProperty in current.oMember)
                        {
                            if (StringFunctions.LCase(StringFunctions.Left(posProperty.sName, 10)) == "attribute_")
                            {
                                pos.oMember.set_Prop(posProperty.sName, posProperty.vntValue);
                            }
                        }
                        // When PurchaseProductPosTexts is non-zero, texts are taken from the sales
                        // position unless the languages differ and
                        // KeepSalesPurchaseProductPosTexts is off. In that case they are
                        // regenerated in the purchase order's language.
                        if (GeneralProperties.glGetGeneralProperty(oClientInfo, "PurchaseProductPosTexts", 0, 0, 0) != 0)
                        {
                            if (!GeneralProperties.gbGetGeneralProperty(oClientInfo, "KeepSalesPurchaseProductPosTexts", false, 0, 0) && (origin.oMember.get_sProp("Language", "") != order.oMember.get_sProp("Language", "")))
                            {
                                PurchaseOrderPosMethods.gbRefreshProductText(oClientInfo, pos, origin, origin.oMember.get_sProp("Language", ""));
                            }
                            else
                            {
                                pos.oMember.set_Prop("PosText", current.oMember.get_sProp("PosText", ""));
                                pos.oMember.set_Prop("Name1", current.oMember.get_sProp("Name1", ""));
                                pos.oMember.set_Prop("Name2", current.oMember.get_sProp("Name2", ""));
                            }
                        }
                        else if (DataMethods.gbGetDBValue(oClientInfo, "IsManual", "tdProducts", "ProductID=" + current.oMember.get_lProp("ProductID", 0).ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault))
                        {
                            // With PurchaseProductPosTexts off, only products flagged IsManual in
                            // tdProducts take over the sales texts; other products keep the texts
                            // set by gbSetProduct.
                            pos.oMember.set_Prop("PosText", current.oMember.get_sProp("PosText", ""));
                            pos.oMember.set_Prop("Name1", current.oMember.get_sProp("Name1", ""));
                            pos.oMember.set_Prop("Name2", current.oMember.get_sProp("Name2", ""));
                        }
                        // The position date starts from the sales position's date; the branches
                        // below can replace it in the order booking date, calculated product date,
                        // then shipment-time shift.
                        DateTime dtDeliveryDate = current.oMember.get_dtProp("DeliveryDate", new DateTime(0L));
                        if ((lCalcDeliveryDates == 4) || (lCalcDeliveryDates == 5))
                        {
                            dtDeliveryDate = oClientInfo.oClientProperties.dtBookingDate;
                        }
                        // Modes 2, 3 and 5 let gbCalcProductDeliveryDate compute a date on the
                        // purchase position and read it back; in mode 5 this overrides the booking
                        // date set just above.
                        if ((lCalcDeliveryDates == 2) || (lCalcDeliveryDates == 3) || (lCalcDeliveryDates == 5))
                        {
                            PurchaseOrderPosMethods.gbCalcProductDeliveryDate(oClientInfo, origin, pos, false);
                            dtDeliveryDate = pos.oMember.get_dtProp("DeliveryDate", new DateTime(0L));
                        }
                        // Modes -1 and 3 shift the sales date back by the shipment days of both
                        // the sales and the purchase shipment condition.
                        if ((lCalcDeliveryDates == -1) || (lCalcDeliveryDates == 3))
                        {
                            int lSalesShipmentTime = 0;
                            // Shipment days stay 0 when the order has no shipment condition, so
                            // the date is then not shifted for that side.
                            if (order.oMember.get_sProp("ShipmentCondition", "").bIsNotNullOrEmpty())
                            {
                                lSalesShipmentTime = DataMethods.glGetDBValue(oClientInfo, "ShipmentTimeSales", "tdShipmentConditions", "ShipmentCondName=" + DataTools.gsStr2Sql(order.oMember.get_sProp("ShipmentCondition", "")), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
                            }
                            int lPurchaseShipmentTime = 0;
                            // The purchase condition is the one on the new order, which equals the
                            // sales order's condition only when lDifferentShip is non-zero.
                            if (origin.oMember.get_sProp("ShipmentCondition", "").bIsNotNullOrEmpty())
                            {
                                lPurchaseShipmentTime = DataMethods.glGetDBValue(oClientInfo, "ShipmentTimePurchase", "tdShipmentConditions", "ShipmentCondName=" + DataTools.gsStr2Sql(origin.oMember.get_sProp("ShipmentCondition", "")), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
                            }
                            // Mode -1 uses the shifted date directly, e.g. a sales date of the
                            // 20th with 2 sales days and 3 purchase days gives the 15th.
                            if (lCalcDeliveryDates == -1)
                            {
                                DateTime dtShifted;
                                dtShifted = current.oMember.get_dtProp("DeliveryDate", new DateTime(0L));
                                dtShifted = dtShifted.AddDays((double)(-1 * lSalesShipmentTime));
                                dtDeliveryDate = dtShifted.AddDays((double)(-1 * lPurchaseShipmentTime));
                            }
                            else if (lCalcDeliveryDates == 3)
                            {
                                // Mode 3 compares the calculated product date with the shifted
                                // date and keeps the later of the two.
                                DateTime dtShifted;
                                dtShifted = current.oMember.get_dtProp("DeliveryDate", new DateTime(0L));
                                dtShifted = dtShifted.AddDays((double)(-1 * lSalesShipmentTime));
                                dtShifted = dtShifted.AddDays((double)(-1 * lPurchaseShipmentTime));
                                if (dtDeliveryDate < dtShifted)
                                {
                                    dtDeliveryDate = dtShifted;
                                }
                            }
                        }
                        // The final date is applied through gbSetDeliveryDate instead of being
                        // written to the property directly.
                        PurchaseOrderPosMethods.gbSetDeliveryDate(oClientInfo, origin, pos, dtDeliveryDate);
                        // Variants are copied only with their VariantID and Quantity; other
                        // variant properties are not carried over.
                        if (current.oMember.get_bProp("HasVariants", false))
                        {
                            foreach (SalesOrderPosVar salesVariant in current.Variants)
                            {
                                PurchaseOrderPosVar purchaseVariant;
                                purchaseVariant = new PurchaseOrderPosVar();
                                purchaseVariant.oMember.set_Prop("VariantID", salesVariant.oMember.get_lProp("VariantID", 0));
                                purchaseVariant.oMember.set_Prop("Quantity", salesVariant.oMember.get_cProp("Quantity", 0.0M));
                                pos.Variants.Add(purchaseVariant, "", -1, -1);
                            }
                        }
                        // Prices are refreshed after product, quantity and variants are in place,
                        // so the refresh sees the final values.
                        PurchaseOrderPosMethods.gbRefreshProductPrice(oClientInfo, origin, pos);
                        // Position-level attributes must be registered for both entity 3100 and
                        // entity 4100. Registered non-empty values are reapplied over the
                        // unconditional copy above. The recordset is queried again for every
                        // product position.
                        rsAttributes = DataMethods.grsGetDBRecordset(oClientInfo, "AttributeName", "tdAttributes a", "EXISTS(SELECT * from tdAttributeTargets t1 WHERE a.AttributeName=t1.AttributeName AND t1.AttributeEntity=3100)  AND EXISTS(SELECT * from tdAttributeTargets t1 WHERE a.AttributeName=t1.AttributeName AND t1.AttributeEntity=4100)", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
                        while (!rsAttributes.EOF)
                        {
                            string sPosAttributeValue = current.oMember.get_sProp("Attribute_" + rsAttributes.get_Item(0).sValue, "");
                            if (sPosAttributeValue.bIsNotNullOrEmpty())
                            {
                                pos.oMember.set_Prop("Attribute_" + rsAttributes.get_Item(0).sValue, sPosAttributeValue);
                            }
                            rsAttributes.MoveNext();
                        }
                        // Each product position records which sales position it came from so that
                        // the two documents stay linked.
                        PurchaseOrderPosRef posReference = new PurchaseOrderPosRef();
                        // A hyphenated OrderPosID refers back through its first part, e.g. "12-3"
                        // gives reference ID 12; plain IDs are used as they stand.
                        if (StringFunctions.InStr(-1, current.oMember.get_sProp("OrderPosID", ""), "-", true) != 0)
                        {
                            posReference.lReferenceID = DataTypeFunctions.glCInt(StringFunctions.Split(current.oMember.get_sProp("OrderPosID", ""), "-")[0]);
                        }
                        else
                        {
                            posReference.lReferenceID = current.oMember.get_lProp("OrderPosID", 0);
                        }
                        posReference.lReferenceType = 0;
                        pos.PosReferences.Add(posReference, "", -1, -1);
                    }
                    else
                    {
                        // Non-product positions copy every property of the sales position; the
                        // identifier keys are cleared right below.
                        foreach (DynamicObjectProperty posProperty in current.oMember)
                        {
                            pos.oMember.set_Prop(posProperty.sName, posProperty.vntValue);
                        }
                    }
                    // Zeroing these keys keeps sales identifiers out of the new position; without
                    // this the full property copy would carry sales OrderID and OrderPosID values
                    // into the purchase order.
                    pos.oMember.set_Prop("OrderID", 0);
                    pos.oMember.set_Prop("ReferencePosID", 0);
                    pos.oMember.set_Prop("OrderPosID", 0);
                    pos.oMember.set_Prop("MainPosQuantity", 0);
                    pos.oMember.set_Prop("StockPosID", 0);
                    pos.oMember.set_Prop("MainPosID", 0);
                    // Handlers of this event see both positions and both orders and can still
                    // change the new position, because it is added to the purchase order only
                    // after the event.
                    DynamicObject posParams = new DynamicObject();
                    posParams.set_Prop("OrderNew", origin);
                    posParams.set_Prop("OrderOrigin", order);
                    posParams.set_Prop("PosNew", pos);
                    posParams.set_Prop("PosOrigin", current);
                    posParams.set_Prop("SetCompleted", bSetCompleted);
                    posParams.set_Prop("DifferentShip", lDifferentShip);
                    SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesOrder", "CreatePurchaseOrderPos", "", posParams);
                    bAdded = origin.Positions.bAdd(pos, -1);
                    // Marking happens only on the in-memory sales order; it is persisted by the
                    // final save below, which runs only when bResolveDeleted is set.
                    if (bSetCompleted)
                    {
                        // Hyphenated positions are marked deleted instead of completed.
                        if (StringFunctions.InStr(-1, current.oMember.get_sProp("OrderPosID", ""), "-", true) > 0)
                        {
                            current.oMember.set_Prop("PosDeleted", -1);
                        }
                        else
                        {
                            // Plain positions are marked completed and as supplier delivery. This
                            // is the only branch that sets bResolveDeleted and so enables the
                            // final save of the sales order.
                            current.oMember.set_Prop("PosCompleted1", -1);
                            current.oMember.set_Prop("IsSupplierDelivery", -1);
                            bResolveDeleted = true;
                        }
                    }
                }
                // Any hyphenated position of the sales order is marked deleted, whether or not it
                // was selected.
                if (StringFunctions.InStr(-1, current.oMember.get_sProp("OrderPosID", ""), "-", true) > 0)
                {
                    current.oMember.set_Prop("PosDeleted", -1);
                }
            }
            // Positions are renumbered once, after all of them have been added, so that their
            // numbers follow the list order.
            PurchaseOrderMethods.gbRenumberPos(oClientInfo, origin);
            // Handlers of the order after-event see the complete purchase order and can still
            // change it before it is saved.
            afterParams = new DynamicObject();
            afterParams.set_Prop("OrderNew", origin);
            afterParams.set_Prop("OrderOrigin", order);
            afterParams.set_Prop("SetCompleted", bSetCompleted);
            afterParams.set_Prop("DifferentShip", lDifferentShip);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesOrder", "CreatePurchaseOrder", "", afterParams);
            // Setting 2 saves with false only. Any other value saves with true first, and setting
            // -1 retries with false if that save returns no ID.
            lNewStateMode = GeneralProperties.glGetGeneralProperty(oClientInfo, "PurchaseFromSalesNewStateAllowed", null, 0, 0);
            if (lNewStateMode == 2)
            {
                lPurchaseOrderID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, origin, false);
            }
            else
            {
                lPurchaseOrderID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, origin, true);
                if ((lPurchaseOrderID <= 0) && (lNewStateMode == -1))
                {
                    lPurchaseOrderID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, origin, false);
                }
            }
            // A save that returns no positive ID reports the order's Message property, falling
            // back to a translated text when Message is empty.
            if (lPurchaseOrderID <= 0)
            {
                sErrMessage = origin.oMember.get_sProp("Message", "");
                if (sErrMessage.bIsNullOrEmpty())
                {
                    sErrMessage = Dictionary.gsTranslate(oClientInfo, "Bestellung konnte nicht gespeichert werden.");
                }
                return "";
            }
            // Runs only after a successful purchase save, so the sales order is never changed when
            // the purchase order could not be saved.
            if (bResolveDeleted)
            {
                bool bSaveFinal;
                foreach (SalesOrderPos salesPos in order.Positions)
                {
                    // Positions carrying tmpPosResolveDeleted get that value as their PosDeleted
                    // flag before the sales order is saved.
                    if (salesPos.oMember.bPropExists("tmpPosResolveDeleted"))
                    {
                        salesPos.oMember.set_Prop("PosDeleted", salesPos.oMember.get_bProp("tmpPosResolveDeleted", false));
                    }
                }
                // The state is read before the first save, which could change it. The order is
                // saved with false, then again with true only when OrderState was 1 or 3.
                bSaveFinal = (order.oMember.get_lProp("OrderState", 0) == 1) || (order.oMember.get_lProp("OrderState", 0) == 3);
                SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, order, false);
                if (bSaveFinal)
                {
                    SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, order, true);
                }
            }
            // e.g. order number "1001" saved with ID 57 returns "1001;57".
            return (origin.oMember.get_sProp("OrderNumber", "") + ";" + lPurchaseOrderID);
        }

        /// <summary>
        /// Returns "OK;" plus a summary when at least one purchase order was created; the messages
        /// for nothing found or everything failed have no such prefix. Positions whose product has
        /// no main supplier, and non-product positions, are left out.
        /// </summary>
        public static string gsCreateMultiplePurchaseOrders(ClientInfo oClientInfo, int lOrderID, string sPositions, int lDifferentShip, ref string sErrMessage, int lOrderType, bool bResolveCombinations, bool bSetCompleted, bool bPurchaseUnits)
        {
            int lCreated = 0;
            int lFailed = 0;
            SalesOrder order = new SalesOrder();
            if (!order.gbLoad(oClientInfo, lOrderID, false))
            {
                sErrMessage = Dictionary.gsTranslate(oClientInfo, "Ursprungsbeleg konnte nicht geladen werden.");
                return "";
            }
            if (bResolveCombinations)
            {
                SalesOrderPosMethods.gbResolveCombinations(oClientInfo, order, true);
            }
            // Both ends are wrapped in separators so that whole IDs match, e.g. ";5;17;" contains
            // ";17;" but not ";7;".
            sPositions = ";" + sPositions + ";";
            DynamicObject supplierPositions = new DynamicObject();
            foreach (SalesOrderPos pos in order.Positions)
            {
                string sOrderPosID = pos.oMember.get_sProp("OrderPosID", "");
                int lProductID = pos.oMember.get_lProp("ProductID", 0);
                // Only positions with a product and listed in sPositions are grouped.
                if ((lProductID != 0) && (sPositions.IndexOf(";" + sOrderPosID + ";") > -1))
                {
                    // The supplier is each product's MainSupplier from tdProducts; products
                    // without one, value 0, are skipped.
                    int lMainSupplier = DataMethods.glGetDBValuePQ(oClientInfo, "MainSupplier", "tdProducts", "ProductID=@ProductID", new QueryParams("ProductID", lProductID), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
                    if (lMainSupplier != 0)
                    {
                        // Groups are stored as properties keyed "Supp_<id>" holding ";"-joined
                        // IDs, e.g. positions 5 and 7 of supplier 12 give Supp_12 = "5;7".
                        string sSupplierKey = "Supp_" + lMainSupplier.ToString();
                        string sSupplierPositions = supplierPositions.get_sProp(sSupplierKey, "");
                        if (sSupplierPositions.bIsNotNullOrEmpty())
                        {
                            sSupplierPositions = sSupplierPositions + ";";
                        }
                        sSupplierPositions = sSupplierPositions + sOrderPosID;
                        supplierPositions.set_Prop(sSupplierKey, sSupplierPositions);
                    }
                }
            }
            int lSupplierCount = supplierPositions.lPropertyCount;
            for (int i = 0; i < lSupplierCount; i++)
            {
                DynamicObjectProperty property = supplierPositions.get_oProperty(i);
                // Substring(5) removes the five-character "Supp_" prefix to recover the supplier
                // ID.
                int lSupplierID = DataTypeFunctions.glCInt(property.sName.Substring(5));
                string sPos = DataTypeFunctions.gsCStr(property.vntValue);
                if (lSupplierID != 0)
                {
                    // Each call reloads the sales order and resolves combinations again if
                    // requested. sErrMessage is shared by reference, so it holds whatever message
                    // the last failing call set.
                    if (gsCreatePurchaseOrder(oClientInfo, lOrderID, lSupplierID, sPos, lDifferentShip, ref sErrMessage, lOrderType, bResolveCombinations, bSetCompleted, bPurchaseUnits).bIsNullOrEmpty())
                    {
                        lFailed++;
                    }
                    else
                    {
                        lCreated++;
                    }
                }
            }
            string sResult = "";
            if (lCreated == 0)
            {
                if (lFailed == 0)
                {
                    // With no supplier groups at all, this plain message is returned without the
                    // OK; prefix.
                    return Dictionary.gsTranslate(oClientInfo, "Es wurden keine zu erstellenden Belege gefunden.");
                }
                // When every call failed, the summary is followed by the shared error message.
                sResult = Dictionary.gsTranslate(oClientInfo, "Beim Erstellen der Belege sind Fehler aufgetreten.") + " " + sErrMessage;
                return sResult;
            }
            if (lFailed == 0)
            {
                sResult = Dictionary.gsTranslate(oClientInfo, "Es wurden $1 Belege erstellt.");
                // $1 is replaced by the number of created orders, e.g. 3 gives a message counting
                // 3 documents.
                sResult = StringFunctions.Replace(sResult, "$1", lCreated, true);
            }
            else
            {
                // With mixed results both counts are filled in, $1 with the created orders and $2
                // with the failed ones.
                sResult = Dictionary.gsTranslate(oClientInfo, "Es wurden $1 Belege erstellt. Bei $2 Belegen sind Fehler aufgetreten.");
                sResult = StringFunctions.Replace(sResult, "$1", lCreated, true);
                sResult = StringFunctions.Replace(sResult, "$2", lFailed, true);
            }
            return ("OK;" + sResult);
        }

        /// <summary>
        /// Builds an unsaved sales order for lCustomerID from purchase order lSrcOrderID; on any
        /// failure it adds a translated message to oClientInfo.oErrors and returns null.
        /// </summary>
        public static SalesOrder goCreateSalesOrderFromPurchase(ClientInfo oClientInfo, int lSrcOrderID, int lCustomerID, int lOrderType, DynamicObject oDynParams)
        {
            dorrador.TalsaLor.Purchase.Orders.PurchaseOrder purchaseOrder = new dorrador.TalsaLor.Purchase.Orders.PurchaseOrder();
            SalesOrder salesOrder = new SalesOrder();
            // Read once before the loop and used for every position.
            bool bKeepPosTexts = GeneralProperties.gbGetGeneralProperty(oClientInfo, "KeepPurchaseSalesProductPosTexts", false, 0, 0);
            if (!purchaseOrder.gbLoad(oClientInfo, lSrcOrderID, false))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden des Belegs"));
                return null;
            }
            // The sales order is initialised in this order: new, then order type, then customer,
            // and any failing step stops the build.
            salesOrder.gbNew(oClientInfo);
            if (!salesOrder.gbInitOrderType(oClientInfo, lOrderType))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Belegsart"));
                return null;
            }
            if (!SalesOrderMethods.gbSetCustomer(oClientInfo, salesOrder, lCustomerID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen des Kunden"));
                return null;
            }
            // The purchase order ID is kept on the sales order as its back reference.
            salesOrder.oMember.set_Prop("ReferencePurchaseOrderID", lSrcOrderID);
            salesOrder.oMember.set_Prop("ProjectID", purchaseOrder.oMember.get_lProp("ProjectID", 0));
            // Header attributes are copied only when the attribute name has target rows for both
            // entity 3000 and entity 4000.
            foreach (DynamicObjectProperty property in purchaseOrder.oMember)
            {
                string sAttributeName;
                // The name is lowercased before the prefix test, so the prefix matches in any case
                // and the attribute is written back with a lowercased name.
                sAttributeName = StringFunctions.LCase(property.sName);
                if (StringFunctions.Left(sAttributeName, 10) == "attribute_")
                {
                    // Mid is 1-based here: starting at 11 drops the 10-character "attribute_"
                    // prefix, e.g. "attribute_color" becomes "color".
                    sAttributeName = StringFunctions.Mid(sAttributeName, 11);
                    string sSalesFilter = "AttributeName=" + DataTools.gsStr2Sql(sAttributeName) + " AND AttributeEntity=3000";
                    string sPurchaseFilter = "AttributeName=" + DataTools.gsStr2Sql(sAttributeName) + " AND AttributeEntity=4000";
                    if (DataMethods.gbDBExists(oClientInfo, "AttributeName", "tdAttributeTargets", sSalesFilter, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault) && DataMethods.gbDBExists(oClientInfo, "AttributeName", "tdAttributeTargets", sPurchaseFilter, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault))
                    {
                        salesOrder.oMember.set_Prop("Attribute_" + sAttributeName, property.vntValue);
                    }
                }
            }
            foreach (PurchaseOrderPos purchasePos in purchaseOrder.Positions)
            {
                bool bAdd = false;
                // The purchase PosType is cast directly to the sales enum, so the comparison below
                // relies on both enums sharing numeric values.
                dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes posType = (dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes)purchasePos.oMember.get_lProp("PosType", 0);
                if (posType == dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct)
                {
                    bAdd = true;
                }
                // Only product positions are taken over; all other position types are skipped.
                if (!bAdd)
                {
                    continue;
                }
                SalesOrderPos salesPos = new SalesOrderPos();
                // A failing position aborts the whole build, so the partly built order is
                // discarded and never returned.
                if (!salesPos.gbNew(oClientInfo, posType))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Position"));
                    return null;
                }
                int lProductID = purchasePos.oMember.get_lProp("ProductID", 0);
                // On failure the product number read from tdProducts is appended to the message to
                // identify the position.
                if (!SalesOrderPosMethods.gbSetProduct(oClientInfo, salesOrder, salesPos, lProductID, true))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen des Artikels") + " " + DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault));
                    return null;
                }
                // BaseQuantity is copied before the unit is applied; the unit passed below is the
                // one the sales position already carries after gbSetProduct.
                salesPos.oMember.set_Prop("BaseQuantity", purchasePos.oMember.get_cProp("BaseQuantity", 0.0M));
                if (!SalesOrderPosMethods.gbSetProductUnit(oClientInfo, salesOrder, salesPos, salesPos.oMember.get_sProp("Unit", "")))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Mengeneinheit") + " " + DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + lProductID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault));
                    return null;
                }
                // Purchase texts are kept when KeepPurchaseSalesProductPosTexts is on or the
                // product is flagged IsManual; otherwise the texts set by gbSetProduct remain.
                if (bKeepPosTexts || DataMethods.gbGetDBValue(oClientInfo, "IsManual", "tdProducts", "ProductID=" + purchasePos.oMember.get_lProp("ProductID", 0).ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault))
                {
                    salesPos.oMember.set_Prop("PosText", purchasePos.oMember.get_sProp("PosText", ""));
                    salesPos.oMember.set_Prop("Name1", purchasePos.oMember.get_sProp("Name1", ""));
                    salesPos.oMember.set_Prop("Name2", purchasePos.oMember.get_sProp("Name2", ""));
                }
                // Position attributes are copied without checking their registration.
                foreach (DynamicObjectProperty posProperty in purchasePos.oMember)
                {
                    if (StringFunctions.LCase(StringFunctions.Left(posProperty.sName, 10)) == "attribute_")
                    {
                        salesPos.oMember.set_Prop(posProperty.sName, posProperty.vntValue);
                    }
                }
                salesOrder.Positions.bAdd(salesPos, -1);
            }
            // Positions are renumbered after all of them have been added.
            SalesOrderMethods.gbRenumberPos(oClientInfo, salesOrder);
            return salesOrder;
        }

        /// <summary>
        /// Returns the new sales order's ID or 0. A null build already recorded its error; a failed
        /// save records the order's Message.
        /// </summary>
        public static int glCreateSalesOrderFromPurchase(ClientInfo oClientInfo, int lSrcOrderID, int lCustomerID, int lOrderType, DynamicObject oDynParams)
        {
            SalesOrder order;
            int lSalesOrderID;
            order = goCreateSalesOrderFromPurchase(oClientInfo, lSrcOrderID, lCustomerID, lOrderType, oDynParams);
            if (order == null)
            {
                return 0;
            }
            // The save passes true, and a result of 0 counts as failure.
            lSalesOrderID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, order, true);
            if (lSalesOrderID == 0)
            {
                oClientInfo.oErrors.bAdd(order.oMember.get_sProp("Message", ""));
                return 0;
            }
            return lSalesOrderID;
        }

        /// <summary>
        /// Passes 0 as the anchor OrderPosID, so the new positions are appended unless a purchase
        /// position has OrderPosID 0.
        /// </summary>
        public static bool gbAddSalesPosToPurchase(ClientInfo oClientInfo, int lPurchaseOrderID, int lSalesOrderID, string sPosIDs)
        {
            return gbAddSalesPosToPurchase(oClientInfo, lPurchaseOrderID, lSalesOrderID, sPosIDs, 0);
        }

        /// <summary>
        /// Appends the sales positions listed in sPosIDs to an existing purchase order, inserting
        /// them after the position with OrderPosID lOrderPosID when one exists, then saves. Errors
        /// go to oClientInfo.oErrors.
        /// </summary>
        public static bool gbAddSalesPosToPurchase(ClientInfo oClientInfo, int lPurchaseOrderID, int lSalesOrderID, string sPosIDs, int lOrderPosID)
        {
            PurchaseOrderPos purchasePos;
            dorrador.TalsaLor.Purchase.Orders.PurchaseOrder purchaseOrder = new dorrador.TalsaLor.Purchase.Orders.PurchaseOrder();
            SalesOrder salesOrder = new SalesOrder();
            if (!purchaseOrder.gbLoad(oClientInfo, lPurchaseOrderID, false))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden des Belegs"));
                return false;
            }
            if (!salesOrder.gbLoad(oClientInfo, lSalesOrderID, false))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden des Quell-Belegs"));
                return false;
            }
            // bAdded receives each add result but is not checked.
            bool bAdded = false;
            int lInsertIndex = -1;
            // Finds the insertion point just after the anchor position; -1 means append at the
            // end.
            int lLastIndex = purchaseOrder.Positions.lCount() - 1;
            for (int i = 0; i <= lLastIndex; i++)
            {
                if (purchaseOrder.Positions[i].oMember.get_lProp("OrderPosID", 0) == lOrderPosID)
                {
                    lInsertIndex = i + 1;
                    break;
                }
            }
            bool bConvertUnits = false;
            // Separators around the list give exact token matching, as in
            // gsCreateMultiplePurchaseOrders.
            sPosIDs = ";" + sPosIDs + ";";
            foreach (SalesOrderPos salesPos in salesOrder.Positions)
            {
                bool bSelected = false;
                // IDs are matched using the numeric OrderPosID converted back to text.
                if (StringFunctions.InStr(-1, sPosIDs, ";" + salesPos.oMember.get_lProp("OrderPosID", 0).ToString() + ";", true) > 0)
                {
                    bSelected = true;
                }
                if (!bSelected)
                {
                    continue;
                }
                purchasePos = new PurchaseOrderPos();
                purchasePos.gbNew(oClientInfo, (dorrador.TalsaLor.Purchase.Orders.PublicEnums.wfEnumPurchasePosTypes)salesPos.oMember.get_lProp("PosType", 0));
                // Position types 1 and 2 take the product path; other types copy every property.
                if ((salesPos.oMember.get_lProp("PosType", 0) == 1) || (salesPos.oMember.get_lProp("PosType", 0) == 2))
                {
                    PurchaseOrderPosMethods.gbSetProduct(oClientInfo, purchaseOrder, purchasePos, salesPos.oMember.get_lProp("ProductID", 0), true);
                    purchasePos.oMember.set_Prop("QuantityFormulaValues", salesPos.oMember.get_sProp("QuantityFormulaValues", ""));
                    if (bConvertUnits)
                    {
                        decimal quantity;
                        decimal cBaseQuantity;
                        quantity = 0.0M;
                        cBaseQuantity = 0.0M;
                        dorrador.TalsaLor.Base.ProductUnits.ProductUnit.gbConvertUnitToUnit(oClientInfo, salesPos.oMember.get_cProp("Quantity", 0.0M), salesPos.oMember.get_sProp("Unit", ""), salesPos.oMember.get_lProp("ProductID", 0), ref quantity, salesPos.oMember.get_sProp("BaseUnit", ""), purchasePos.oMember.get_sProp("Unit", ""));
                        dorrador.TalsaLor.Base.ProductUnits.ProductUnit.gbConvertToBaseUnit(oClientInfo, quantity, purchasePos.oMember.get_sProp("Unit", ""), salesPos.oMember.get_lProp("ProductID", 0), ref cBaseQuantity);
                        if (cBaseQuantity < salesPos.oMember.get_cProp("BaseQuantity", 0.0M))
                        {
                            quantity += 1.0M;
                        }
                        purchasePos.oMember.set_Prop("Quantity", quantity);
                    }
                    else
                    {
                        // The sales unit and quantity are carried over unchanged.
                        PurchaseOrderPosMethods.gbSetProductUnit(oClientInfo, purchaseOrder, purchasePos, salesPos.oMember.get_sProp("Unit", ""));
                        purchasePos.oMember.set_Prop("Quantity", salesPos.oMember.get_cProp("Quantity", 0.0M));
                    }
                    foreach (DynamicObjectProperty property in salesPos.oMember)
                    {
                        if (StringFunctions.LCase(StringFunctions.Left(property.sName, 10)) == "attribute_")
                        {
                            purchasePos.oMember.set_Prop(property.sName, property.vntValue);
                        }
                    }
                    // Same text rules as in gsCreatePurchaseOrder: regenerate when languages
                    // differ and KeepSalesPurchaseProductPosTexts is off, otherwise copy.
                    if (GeneralProperties.glGetGeneralProperty(oClientInfo, "PurchaseProductPosTexts", 0, 0, 0) != 0)
                    {
                        if (!GeneralProperties.gbGetGeneralProperty(oClientInfo, "KeepSalesPurchaseProductPosTexts", false, 0, 0) && (purchaseOrder.oMember.get_sProp("Language", "") != salesOrder.oMember.get_sProp("Language", "")))
                        {
                            PurchaseOrderPosMethods.gbRefreshProductText(oClientInfo, purchasePos, purchaseOrder, purchaseOrder.oMember.get_sProp("Language", ""));
                        }
                        else
                        {
                            purchasePos.oMember.set_Prop("PosText", salesPos.oMember.get_sProp("PosText", ""));
                            purchasePos.oMember.set_Prop("Name1", salesPos.oMember.get_sProp("Name1", ""));
                            purchasePos.oMember.set_Prop("Name2", salesPos.oMember.get_sProp("Name2", ""));
                        }
                    }
                    else if (DataMethods.gbGetDBValue(oClientInfo, "IsManual", "tdProducts", "ProductID=" + salesPos.oMember.get_lProp("ProductID", 0).ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault))
                    {
                        purchasePos.oMember.set_Prop("PosText", salesPos.oMember.get_sProp("PosText", ""));
                        purchasePos.oMember.set_Prop("Name1", salesPos.oMember.get_sProp("Name1", ""));
                        purchasePos.oMember.set_Prop("Name2", salesPos.oMember.get_sProp("Name2", ""));
                    }
                    // Unlike gsCreatePurchaseOrder, modes 4 and 5 do not use the booking date
                    // here.
                    DateTime dtDeliveryDate = salesPos.oMember.get_dtProp("DeliveryDate", new DateTime(0L));
                    // Read again for each selected product position.
                    int lCalcDeliveryDates = GeneralProperties.glGetGeneralProperty(oClientInfo, "Sales_CalcDeliveryDatesPurchaseSales", null, 0, 0);
                    // Only modes 2 and 3 use the product-calculated date here.
                    if ((lCalcDeliveryDates == 2) || (lCalcDeliveryDates == 3))
                    {
                        PurchaseOrderPosMethods.gbCalcProductDeliveryDate(oClientInfo, purchaseOrder, purchasePos, false);
                        dtDeliveryDate = purchasePos.oMember.get_dtProp("DeliveryDate", new DateTime(0L));
                    }
                    // Modes -1 and 3 shift the sales date back by both shipment times, as in
                    // gsCreatePurchaseOrder, using the existing purchase order's shipment
                    // condition.
                    if ((lCalcDeliveryDates == -1) || (lCalcDeliveryDates == 3))
                    {
                        int lSalesShipmentTime = 0;
                        if (salesOrder.oMember.get_sProp("ShipmentCondition", "").bIsNotNullOrEmpty())
                        {
                            lSalesShipmentTime = DataMethods.glGetDBValue(oClientInfo, "ShipmentTimeSales", "tdShipmentConditions", "ShipmentCondName=" + DataTools.gsStr2Sql(salesOrder.oMember.get_sProp("ShipmentCondition", "")), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
                        }
                        int lPurchaseShipmentTime = 0;
                        if (purchaseOrder.oMember.get_sProp("ShipmentCondition", "").bIsNotNullOrEmpty())
                        {
                            lPurchaseShipmentTime = DataMethods.glGetDBValue(oClientInfo, "ShipmentTimePurchase", "tdShipmentConditions", "ShipmentCondName=" + DataTools.gsStr2Sql(purchaseOrder.oMember.get_sProp("ShipmentCondition", "")), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
                        }
                        if (lCalcDeliveryDates == -1)
                        {
                            DateTime dtShifted;
                            dtShifted = salesPos.oMember.get_dtProp("DeliveryDate", new DateTime(0L));
                            dtShifted = dtShifted.AddDays((double)(-1 * lSalesShipmentTime));
                            dtDeliveryDate = dtShifted.AddDays((double)(-1 * lPurchaseShipmentTime));
                        }
                        else if (lCalcDeliveryDates == 3)
                        {
                            DateTime dtShifted;
                            dtShifted = salesPos.oMember.get_dtProp("DeliveryDate", new DateTime(0L));
                            dtShifted = dtShifted.AddDays((double)(-1 * lSalesShipmentTime));
                            dtShifted = dtShifted.AddDays((double)(-1 * lPurchaseShipmentTime));
                            if (dtDeliveryDate < dtShifted)
                            {
                                dtDeliveryDate = dtShifted;
                            }
                        }
                    }
                    // Mode 6 clamps each position's date to the booking date here.
                    if ((lCalcDeliveryDates == 6) && (dtDeliveryDate < oClientInfo.oClientProperties.dtBookingDate))
                    {
                        dtDeliveryDate = oClientInfo.oClientProperties.dtBookingDate;
                    }
                    PurchaseOrderPosMethods.gbSetDeliveryDate(oClientInfo, purchaseOrder, purchasePos, dtDeliveryDate);
                    if (salesPos.oMember.get_bProp("HasVariants", false))
                    {
                        foreach (SalesOrderPosVar salesVariant in salesPos.Variants)
                        {
                            PurchaseOrderPosVar purchaseVariant;
                            purchaseVariant = new PurchaseOrderPosVar();
                            purchaseVariant.oMember.set_Prop("VariantID", salesVariant.oMember.get_lProp("VariantID", 0));
                            purchaseVariant.oMember.set_Prop("Quantity", salesVariant.oMember.get_cProp("Quantity", 0.0M));
                            purchasePos.Variants.Add(purchaseVariant, "", -1, -1);
                        }
                    }
                    // Prices are refreshed after the product, quantity, date and variants have
                    // been set.
                    PurchaseOrderPosMethods.gbRefreshProductPrice(oClientInfo, purchaseOrder, purchasePos);
                    // Registered position attributes (entity 3100 and entity 4100) with non-empty
                    // values are reapplied over the copied ones.
                    Recordset rsAttributes = DataMethods.grsGetDBRecordset(oClientInfo, "AttributeName", "tdAttributes a", "EXISTS(SELECT * from tdAttributeTargets t1 WHERE a.AttributeName=t1.AttributeName AND t1.AttributeEntity=3100)  AND EXISTS(SELECT * from tdAttributeTargets t1 WHERE a.AttributeName=t1.AttributeName AND t1.AttributeEntity=4100)", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceDefault);
                    while (!rsAttributes.EOF)
                    {
                        string sAttributeValue = salesPos.oMember.get_sProp("Attribute_" + rsAttributes.get_Item(0).sValue, "");
                        if (sAttributeValue.bIsNotNullOrEmpty())
                        {
                            purchasePos.oMember.set_Prop("Attribute_" + rsAttributes.get_Item(0).sValue, sAttributeValue);
                        }
                        rsAttributes.MoveNext();
                    }
                    // A hyphenated OrderPosID links through its first part, e.g. "12-3" gives 12.
                    PurchaseOrderPosRef posReference = new PurchaseOrderPosRef();
                    if (StringFunctions.InStr(-1, salesPos.oMember.get_sProp("OrderPosID", ""), "-", true) != 0)
                    {
                        posReference.lReferenceID = DataTypeFunctions.glCInt(StringFunctions.Split(salesPos.oMember.get_sProp("OrderPosID", ""), "-")[0]);
                    }
                    else
                    {
                        posReference.lReferenceID = salesPos.oMember.get_lProp("OrderPosID", 0);
                    }
                    posReference.lReferenceType = 0;
                    purchasePos.PosReferences.Add(posReference, "", -1, -1);
                }
                else
                {
                    foreach (DynamicObjectProperty property in salesPos.oMember)
                    {
                        purchasePos.oMember.set_Prop(property.sName, property.vntValue);
                    }
                }
                // Clears the sales identifiers, as in gsCreatePurchaseOrder, so that none of them
                // carry over into the new position.
                purchasePos.oMember.set_Prop("OrderID", 0);
                purchasePos.oMember.set_Prop("ReferencePosID", 0);
                purchasePos.oMember.set_Prop("OrderPosID", 0);
                purchasePos.oMember.set_Prop("MainPosQuantity", 0);
                purchasePos.oMember.set_Prop("StockPosID", 0);
                purchasePos.oMember.set_Prop("MainPosID", 0);
                // Raises the same position event as gsCreatePurchaseOrder, but without
                // SetCompleted and DifferentShip.
                DynamicObject posParams = new DynamicObject();
                posParams.set_Prop("OrderNew", purchaseOrder);
                posParams.set_Prop("OrderOrigin", salesOrder);
                posParams.set_Prop("PosNew", purchasePos);
                posParams.set_Prop("PosOrigin", salesPos);
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesOrder", "CreatePurchaseOrderPos", "", posParams);
                // bAdd receives -1 to append or the current insertion index.
                bAdded = purchaseOrder.Positions.bAdd(purchasePos, lInsertIndex);
                // Each position gets its number at insertion time, since no renumbering runs in
                // this method.
                purchasePos.oMember.set_Prop("PosNumber", purchaseOrder.gsGetNextPositionNumberPos(purchasePos));
                // The index moves past each new position so that the selected positions keep their
                // order, e.g. an anchor at index 2 puts them at 3, 4 and so on.
                if (lInsertIndex != -1)
                {
                    lInsertIndex++;
                }
            }
            // The save passes false; the sales order is neither marked nor saved here.
            int lSavedID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, purchaseOrder, false);
            // A returned ID of 0 is treated as failure and the order's Message is recorded in
            // oClientInfo.oErrors.
            if (lSavedID == 0)
            {
                oClientInfo.oErrors.bAdd(purchaseOrder.oMember.get_sProp("Message", ""));
                return false;
            }
            return true;
        }
    }
}
