/*
 * Builds a sales order in the business system from an imported shop order and keeps the shop
 * order's state in step with it. binitSalesOrder drives the whole flow: it reads the shop's import
 * configuration, rejects an order whose ConnectorOrderID is already linked to a sales order, sets
 * payment condition, order type, customer, language and header values, and then turns each shop
 * position into a product position through AddSalesOrderProductPosition. Payment and shipment cost
 * positions, the payment, the customer comment, state and source follow, and the order is saved
 * first initially and then finally. Named system events are raised around customer assignment,
 * each position and the save, and values the handlers leave in the event parameter objects are
 * read back. The two reference-text helpers fill placeholders from the same parameter object, and
 * the two address helpers map stored shop address IDs to address IDs and apply them to an existing
 * order.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Sales.Orders;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.FrontendApp.ShopConnector
{
    /// <summary>
    /// Holds only static methods; nothing is kept between calls, so all state passes through the
    /// ClientInfo, the SalesOrder and the parameter objects.
    /// </summary>
    public class ShopConnectorSalesOrder
    {
        /// <summary>
        /// Fills the placeholders $OrderID$, $OrderNumber$, $CollectionType$ and $PaymentDesc$ in
        /// the template and stores at most the first 100 characters as the order's ReferenceText.
        /// For example, "Shop $OrderNumber$" with OrderNumber "1001" becomes "Shop 1001". It always
        /// returns true; the template must not be null, because Replace is called on it directly.
        /// </summary>
        public static bool bSetReferenceText(ClientInfo oClientInfo, ref SalesOrder oSalesOrder, String sReferenceText, int lShopID, DynamicObject oParams)
        {
            // The parameter object is built by binitSalesOrder; a missing property falls back to 0
            // or an empty string.
            int lPaymentcondition = oParams.get_lProp("PaymentCondition", 0);
            String sOrderNumber = oParams.get_sProp("OrderNumber", "");
            string sOrderID = oParams.get_sProp("OrderID", "");

            string sCollectionType = string.Empty;
            string sPayDesc = string.Empty;
            // With no payment condition the two payment placeholders are replaced by empty strings
            // rather than left in the text.
            if (lPaymentcondition > 0)
            {
                sCollectionType = DataMethods.gsGetDBValue(oClientInfo, "CollectionType", "tdPaymentConditions", "ConditionID=" + lPaymentcondition.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sPayDesc = DataMethods.gsGetDBValue(oClientInfo, "ConditionDesc", "tdPaymentConditions", "ConditionID=" + lPaymentcondition.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            sReferenceText = sReferenceText.Replace("$OrderID$", sOrderID);
            sReferenceText = sReferenceText.Replace("$OrderNumber$", sOrderNumber);
            sReferenceText = sReferenceText.Replace("$CollectionType$", sCollectionType);
            sReferenceText = sReferenceText.Replace("$PaymentDesc$", sPayDesc);

            // Math.Min keeps Substring in range for texts shorter than 100 characters; a
            // 120-character text is cut to 100, a 40-character text is stored whole.
            oSalesOrder.oMember.set_Prop("ReferenceText", sReferenceText.Substring(0, Math.Min(sReferenceText.Length, 100)));

            return true;
        }

        /// <summary>
        /// Does the same placeholder filling as bSetReferenceText, but writes the result to
        /// ManualOpenItemNumber and cuts it to 30 characters, so "$OrderID$-$OrderNumber$" with
        /// values "A77" and "1001" yields "A77-1001". It always returns true.
        /// </summary>
        public static bool bSetManuelOPReferenceText(ClientInfo oClientInfo, ref SalesOrder oSalesOrder, String sReferenceText, int lShopID, DynamicObject oParams)
        {
            int lPaymentcondition = oParams.get_lProp("PaymentCondition", 0);
            String sOrderNumber = oParams.get_sProp("OrderNumber", "");
            string sOrderID = oParams.get_sProp("OrderID", "");

            string sCollectionType = string.Empty;
            string sPayDesc = string.Empty;
            if (lPaymentcondition > 0)
            {
                sCollectionType = DataMethods.gsGetDBValue(oClientInfo, "CollectionType", "tdPaymentConditions", "ConditionID=" + lPaymentcondition.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                sPayDesc = DataMethods.gsGetDBValue(oClientInfo, "ConditionDesc", "tdPaymentConditions", "ConditionID=" + lPaymentcondition.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            }

            sReferenceText = sReferenceText.Replace("$OrderID$", sOrderID);
            sReferenceText = sReferenceText.Replace("$OrderNumber$", sOrderNumber);
            sReferenceText = sReferenceText.Replace("$CollectionType$", sCollectionType);
            sReferenceText = sReferenceText.Replace("$PaymentDesc$", sPayDesc);

            oSalesOrder.oMember.set_Prop("ManualOpenItemNumber", sReferenceText.Substring(0, Math.Min(sReferenceText.Length, 30)));

            return true;
        }

        /// <summary>
        /// Creates, fills and saves a sales order for one shop order and returns it. It returns
        /// null when a sales order already references the ConnectorOrderID, when no customer is
        /// assigned, or when an exception is thrown anywhere in the flow. If the initial save
        /// fails, the error is added to oClientInfo.oErrors and logged, but the unsaved order
        /// object is still returned, so callers must check the errors as well as the result.
        /// </summary>
        public static SalesOrder binitSalesOrder(ClientInfo oClientInfo, ShopConnectorOrder oOrder)
        {
            SalesOrder oSalesOrder = new SalesOrder();

            try
            {
                // The new order is initialised before the duplicate and customer checks; on those
                // early returns it is simply discarded.
                oSalesOrder.gbNew(oClientInfo);

                int lShopID = oOrder.oMember.get_lProp("ShopID");

                ShopConnectorConfig oShopConnectorConfig = new ShopConnectorConfig();
                oShopConnectorConfig.bLoad(oClientInfo, lShopID);

                // The division comes from the shop record in tdSCShops, not from the
                // configuration, and is only set when it is positive.
                if (oShopConnectorConfig.oMember.get_bProp("SetDivisionToSalesOrder", false) == true)
                {
                    int lDivisionID = DataMethods.glGetDBValue(oClientInfo, "DivisionID", "tdSCShops", "ShopID=" + lShopID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lDivisionID > 0) oSalesOrder.oMember.set_Prop("DivisionNr", lDivisionID);
                }

                if (oShopConnectorConfig.oMember.get_lProp("OrderEmployeeID") > 0)
                {
                    oSalesOrder.oMember.set_Prop("EmployeeID", oShopConnectorConfig.oMember.get_lProp("OrderEmployeeID"));
                }

                // Duplicate guard: if tdSalesOrders already holds this ConnectorOrderID in
                // ReferenceConnectorOrderID, the import stops with an error entry. The same column
                // is written further down, so a second run for the same shop order ends here.
                if (DataMethods.gbDBExists(oClientInfo, "ReferenceConnectorOrderID", "tdSalesOrders", "ReferenceConnectorOrderID=" + oOrder.oMember.get_lProp("ConnectorOrderID").ToString()))
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Verkaufsbeleg existiert bereits. ConnectorOrderID:" + oOrder.oMember.get_sProp("ConnectorOrderID", ""), null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    return null;
                }

                int lPaymentCondition = ShopConnectorPayment.glGetPaymentCondition(oClientInfo, lShopID, oOrder.oMember.get_sProp("ShopPaymentMethod", ""));
                // A missing payment condition is only logged; the import goes on with condition 0,
                // which then yields no placeholder texts, no order type from the payment and no
                // payment-cost position.
                if (lPaymentCondition == 0)
                {
                    String sMessage = "Die Zahlungskondition";
                    sMessage += " " + oOrder.oMember.get_sProp("ShopPaymentMethod", "") + " konnte nicht zugeordnet werden.";
                    sMessage += " ShopOrderID=" + oOrder.oMember.get_sProp("ShopOrderID", "");

                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, sMessage, null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                }

                // These three values feed the placeholders used by bSetReferenceText and
                // bSetManuelOPReferenceText.
                DynamicObject oParams = new DynamicObject();
                oParams.set_Prop("PaymentCondition", lPaymentCondition);
                oParams.set_Prop("OrderNumber", oOrder.oMember.get_sProp("ShopOrderNumber", ""));
                oParams.set_Prop("OrderID", oOrder.oMember.get_sProp("ShopOrderID", ""));

                if (oShopConnectorConfig.oMember.get_sProp("OrderReferenceText", "").Length > 0)
                {
                    bSetReferenceText(oClientInfo, ref oSalesOrder, oShopConnectorConfig.oMember.get_sProp("OrderReferenceText", ""), lShopID, oParams);
                }

                if (oShopConnectorConfig.oMember.get_sProp("ManualOpenItemNumberReferenceText", "").Length > 0)
                {
                    bSetManuelOPReferenceText(oClientInfo, ref oSalesOrder, oShopConnectorConfig.oMember.get_sProp("ManualOpenItemNumberReferenceText", ""), lShopID, oParams);
                }

                int lSalesOrderTypeID = 0;
                // The order type mapped to the payment condition wins; the shop configuration's
                // SalesOrderTypeID is only the fallback, and with both at 0 the order keeps
                // whatever gbNew set.
                lSalesOrderTypeID = ShopConnectorPayment.glGetOrderType(oClientInfo, lPaymentCondition);
                if (lSalesOrderTypeID == 0)
                {
                    lSalesOrderTypeID = oShopConnectorConfig.oMember.get_lProp("SalesOrderTypeID");
                }

                if (lSalesOrderTypeID != 0)
                {
                    oSalesOrder.gbInitOrderType(oClientInfo, lSalesOrderTypeID);
                }

                int lCustomerID = oOrder.oMember.get_lProp("CustomerID");
                // Without a customer the order cannot be completed, so the import stops here and
                // returns null, after the order type has already been initialised on the discarded
                // object.
                if (lCustomerID == 0)
                {
                    String sMessage = "Der Kunde";
                    sMessage += " " + oOrder.oMember.get_sProp("CustomerID", "") + " konnte nicht zugeordnet werden.";
                    sMessage += " ShopOrderID=" + oOrder.oMember.get_sProp("ShopOrderID", "");

                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, sMessage, null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                    return null;
                }

                DynamicObject oEventParams = new DynamicObject();
                oEventParams.set_Prop("SalesOrder", oSalesOrder);
                oEventParams.set_Prop("ShopConnectorOrder", oOrder);
                // Handlers receive the sales order and the shop order just before the customer is
                // set. The matching after-event is raised once contact and language are in place.
                dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopConnectorInitSalesOrder", "SetCustomer", "", oEventParams);
                //Kunde zuordnen
                SalesOrderMethods.gbSetCustomer(oClientInfo, oSalesOrder, lCustomerID);

                //Ggf. Kontakt zuordnen
                if (oOrder.oMember.get_lProp("ContactID") > 0)
                {
                    SalesOrderMethods.gbSetContact(oClientInfo, oSalesOrder, oOrder.oMember.get_lProp("ContactID"), false);
                }


                // An empty result leaves the Language set by the customer assignment unchanged.
                String sLang = ShopConnectorTools.gsGetLanguage(oClientInfo, lShopID, oOrder.oMember.get_sProp("ShopLanguage", ""));
                if (sLang.bIsNotNullOrEmpty()) oSalesOrder.oMember.set_Prop("Language", sLang);

                oEventParams = new DynamicObject();
                oEventParams.set_Prop("SalesOrder", oSalesOrder);
                oEventParams.set_Prop("ShopConnectorOrder", oOrder);
                dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "ShopConnectorInitSalesOrder", "SetCustomer", "", oEventParams);

                oSalesOrder.oMember.set_Prop("OrderSum", oOrder.oMember.get_cProp("GrandTotal"));
                oSalesOrder.oMember.set_Prop("CurrUnit", oOrder.oMember.get_sProp("CurrCode", ""));
                // A missing CreationDate becomes DateTime with zero ticks; Date drops the time so
                // only the calendar day is stored.
                oSalesOrder.oMember.set_Prop("OrderDate", oOrder.oMember.get_dtProp("CreationDate", new DateTime(0)).Date);
                // Writing the ConnectorOrderID here is what the duplicate check above looks for on
                // later imports.
                oSalesOrder.oMember.set_Prop("ReferenceConnectorOrderID", oOrder.oMember.get_lProp("ConnectorOrderID", 0));

                Recordset rsOrderPos = oOrder.rsGetOrderPositions(oClientInfo);

                // lCount gives the PosNumber of each added position. It is raised for every shop
                // position, even one that ends up skipped, so a skipped second position leaves
                // numbers 1 and 3. bSetEmptyProducts records that at least one position could not
                // be mapped to any product.
                int lCount = 0;
                bool bSetEmptyProducts = false;
                // Shop prices are taken over unless UseDorraDorPrice is set; then product prices
                // are recalculated by the business system. Template, payment and shipping
                // positions always keep the given price.
                bool bUsePriceInSO = true;

                bool bUseDorraDorPrice = oShopConnectorConfig.oMember.get_bProp("UseDorraDorPrice", false);
                if (bUseDorraDorPrice)
                {
                    bUsePriceInSO = false;
                }

                // Walks the shop order positions from the recordset one by one; MoveNext at the
                // end of the body is the only way out of the loop.
                while (rsOrderPos.EOF == false)
                {
                    lCount += 1;
                    // The product is looked up from shop product ID, variant ID and product
                    // number; a result of 0 means no match and sends the position to the
                    // template-product branch below.
                    int lProductID = ShopConnectorProduct.glGetProductID(oClientInfo, lShopID, rsOrderPos.get_Item("ShopProductID").sValue, rsOrderPos.get_Item("ShopVariantID").sValue, rsOrderPos.get_Item("ShopProductNumber").sValue);
                    int lVariantID = ShopConnectorProduct.glGetVariantID(oClientInfo, lShopID, rsOrderPos.get_Item("ShopProductID").sValue, rsOrderPos.get_Item("ShopVariantID").sValue);
                    string sPositionAdditionalText = "";
                    string sPositionName1 = "";

                    Decimal cUnitPrice = rsOrderPos.get_Item("PositionUnitPrice").cValue;
                    Decimal cQuantity = rsOrderPos.get_Item("PositionQuantity").cValue;

                    // The event parameters are pre-filled with the shop values. After the event,
                    // product ID, unit price, quantity, additional text, name and coupon number
                    // are read back from this object, so a handler can replace them.
                    DynamicObject oEventPosParams = new DynamicObject();
                    oEventPosParams.set_Prop("ShopProductNumber", rsOrderPos.get_Item("ShopProductNumber").sValue);
                    oEventPosParams.set_Prop("ShopProductID", rsOrderPos.get_Item("ShopProductID").sValue);
                    oEventPosParams.set_Prop("ConnectorOrderPositionID", rsOrderPos.get_Item("ConnectorOrderPositionID").sValue);
                    oEventPosParams.set_Prop("PositionUnitPrice", rsOrderPos.get_Item("PositionUnitPrice").cValue);
                    oEventPosParams.set_Prop("SalesOrder", oSalesOrder);
                    oEventPosParams.set_Prop("ShopPosText", rsOrderPos.get_Item("ShopPosText").sValue);
                    // The shop's additional text is passed in under sAdditionalText; unless a
                    // handler empties it, it becomes the position text.
                    oEventPosParams.set_Prop("sAdditionalText", rsOrderPos.get_Item("AdditionalText").sValue);
                    oEventPosParams.set_Prop("sName1", string.Empty);
                    oEventPosParams.set_Prop("PositionQuantity", cQuantity);
                    oEventPosParams.set_Prop("lPositionProductID", lProductID);
                    oEventPosParams.set_Prop("sCouponNumber", rsOrderPos.get_Item("CouponNumber").sValue);

                    // A failing position handler only logs a warning; the position is still
                    // processed with whatever values the parameter object holds.
                    try
                    {
                        dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopConnectorInitSalesOrder", "SalesOrderPositions", "", oEventPosParams);
                    }
                    catch (Exception ex)
                    {
                        ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim Ausführung des Sysevent SalesOrderPositions" + ex.Message, ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeWarning);
                    }
                    
                    // Each of these three checks ends with the local value equal to the value read
                    // from the parameter object, whether or not a handler changed it.
                    if (!(lProductID == oEventPosParams.get_lProp("lPositionProductID", 0)))
                    {
                        lProductID = oEventPosParams.get_lProp("lPositionProductID", 0);
                    }
                    if (cUnitPrice != oEventPosParams.get_cProp("PositionUnitPrice", 0))
                    {
                        cUnitPrice = oEventPosParams.get_cProp("PositionUnitPrice", 0);
                    }
                    if (cQuantity != oEventPosParams.get_cProp("PositionQuantity", 0))
                    {
                        cQuantity = oEventPosParams.get_cProp("PositionQuantity", 0);
                    }
                    if (oEventPosParams.get_sProp("sAdditionalText", "").bIsNotNullOrEmpty())
                    {
                        sPositionAdditionalText = oEventPosParams.get_sProp("sAdditionalText", "");
                    }

                    // A coupon number is appended to the position text on its own line, for
                    // example "Gift" plus "ABC10" gives "Gift", a line break and then "ABC10".
                    // Without other text the coupon number is the whole text.
                    string sCouponNumber = oEventPosParams.get_sProp("sCouponNumber", "");
                    if (sCouponNumber.bIsNotNullOrEmpty())
                    {
                        if (sPositionAdditionalText.bIsNullOrEmpty()) sPositionAdditionalText = oEventPosParams.get_sProp("sCouponNumber", "");
                        else sPositionAdditionalText = sPositionAdditionalText + System.Environment.NewLine + oEventPosParams.get_sProp("sCouponNumber", "");
                    }

                    if (oEventPosParams.get_sProp("sName1", "").bIsNotNullOrEmpty())
                    {
                        sPositionName1 = oEventPosParams.get_sProp("sName1", "");
                    }

                    // Mapped products take shop prices or recalculated prices depending on
                    // UseDorraDorPrice. Unmapped positions use the configured template product
                    // with the shop price and no variant, and if there is no template product, the
                    // position is dropped and bSetEmptyProducts later blocks the final save.
                    if (lProductID > 0)
                    {
                        AddSalesOrderProductPosition(oClientInfo, ref oSalesOrder, lCount, lProductID, lVariantID, cUnitPrice, cQuantity,
                            rsOrderPos.get_Item("PositionDiscount").cValue, bUsePriceInSO, sPositionAdditionalText, sPositionName1,
                            rsOrderPos.get_Item("WarehouseID").lValue);
                    }
                    else
                    {
                        int lTemplateProductID = oShopConnectorConfig.oMember.get_lProp("TemplateProductID", 0);
                        if (lTemplateProductID != 0)
                        {
                            AddSalesOrderProductPosition(oClientInfo, ref oSalesOrder,
                                lCount, lTemplateProductID, 0, cUnitPrice, cQuantity, rsOrderPos.get_Item("PositionDiscount").cValue, true, sPositionAdditionalText, sPositionName1,
                                rsOrderPos.get_Item("WarehouseID").lValue);
                        }
                        else
                        {
                            bSetEmptyProducts = true;
                        }
                    }

                    // Without this call the loop would never reach EOF.
                    rsOrderPos.MoveNext();
                }

                //Zahlungskondition
                int lPayConProduct = ShopConnectorPayment.glGetPaymentConditionProduct(oClientInfo, lPaymentCondition);
                // The payment-cost price depends on the payment-address country PACountry, the
                // condition and the shop.
                Decimal cPayConProductPrice = default(decimal);
                cPayConProductPrice = ShopConnectorPayment.gcGetPaymentConditionPrice(oClientInfo, oSalesOrder.oMember.get_sProp("PACountry", ""), lPaymentCondition, lShopID);
                // The payment-cost position is added only when the condition has a cost product
                // and a nonzero price; it always uses the given price and a quantity of 1.
                if ((lPayConProduct != 0 & cPayConProductPrice != Convert.ToDecimal(0)))
                {
                    lCount += 1;
                    AddSalesOrderProductPosition(oClientInfo, ref oSalesOrder, lCount, lPayConProduct, 0, cPayConProductPrice, Convert.ToDecimal(1), 0, true);
                }
                

                //Versandkondition
                String sShipmentCondition = ShopConnectorShipment.gsGetShipmentCondition(oClientInfo, lShopID, oOrder.oMember.get_sProp("ShopShippingMethod", ""));
                int lShipmentConditionProduct = ShopConnectorShipment.glGetShipmentConditionProduct(oClientInfo, sShipmentCondition);
                Decimal cShipmentConditionPrice = default(decimal);
                // A value of -1 means the costs come from the shop order. ShipmentCostNet is used
                // when the order's PriceType is 0 and that net cost is nonzero, and ShipmentCost
                // otherwise. Any other value looks the price up by shipment condition and the
                // shipping-address country SACountry.
                if (oShopConnectorConfig.oMember.get_lProp("UseShopShipmentCosts", 0) == -1)
                {
                    if (oSalesOrder.oMember.get_lProp("PriceType", 0) == 0 && oOrder.oMember.get_cProp("ShipmentCostNet", 0) != 0)
                        cShipmentConditionPrice = oOrder.oMember.get_cProp("ShipmentCostNet", 0);
                    else
                        cShipmentConditionPrice = oOrder.oMember.get_cProp("ShipmentCost", 0);
                }
                else
                {
                    cShipmentConditionPrice = ShopConnectorShipment.gcGetShipmentConditionPrice(oClientInfo, oSalesOrder.oMember.get_sProp("SACountry", ""), sShipmentCondition, lShopID);
                }

                // A shipment position needs a product. It is added when the price is nonzero, or,
                // with the general property Sales_AddNullShipmentPos set, at a price of 0.
                if ((lShipmentConditionProduct != 0
                    && (cShipmentConditionPrice != Convert.ToDecimal(0)
                        || dorrador.Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "Sales_AddNullShipmentPos", false, 0, 0))))
                {
                    lCount += 1;
                    AddSalesOrderProductPosition(oClientInfo, ref oSalesOrder,lCount, lShipmentConditionProduct, 0, cShipmentConditionPrice, Convert.ToDecimal(1), 0, 
                        true);
                }

                // The shipment condition is stored even when no shipment position was added.
                if (sShipmentCondition.bIsNotNullOrEmpty())
                {
                    oSalesOrder.oMember.set_Prop("ShipmentCondition", sShipmentCondition);
                }

                //Zahlungsmethode
                SalesOrderPayment oPayment = new SalesOrderPayment();
                // The payment is set up from the payment condition and customer. The order's
                // payment list is cleared before adding it, so the order ends up with this one
                // payment added by the import.
                oPayment.gbSetPaymentCondition(oClientInfo, lPaymentCondition, lCustomerID);
                oSalesOrder.Payments.bClear();
                oSalesOrder.Payments.bAdd(oPayment);
                oPayment = null;

                //Kommentar
                if (oOrder.oMember.get_sProp("ShopCustomerComment", "") != "")
                {
                    int lComment = oShopConnectorConfig.oMember.get_lProp("CommentTextOrderPos", 0);
                    if (lComment == -1) // Position
                    {
                        // The text position gets no PosNumber here, unlike positions added through
                        // AddSalesOrderProductPosition.
                        SalesOrderPos oPos = new SalesOrderPos();
                        oPos.gbNew(oClientInfo, dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosText);
                        oPos.oMember.set_Prop("Name1", oShopConnectorConfig.oMember.get_sProp("CommentTextPraefix", ""));
                        oPos.oMember.set_Prop("PosText", "<DIV>" + oOrder.oMember.get_sProp("ShopCustomerComment", "") + "</DIV>");
                        oSalesOrder.Positions.bAdd(oPos);
                    }
                    else if (lComment == 2) // Angebotstext
                    {
                        string sText = oSalesOrder.oMember.get_sProp("HeaderText", "");
                        if (sText.bIsNotNullOrEmpty()) sText += StringFunctions.vbCrLf();
                        sText += oShopConnectorConfig.oMember.get_sProp("CommentTextPraefix", "");
                        sText += StringFunctions.gsConvertHTML2Plain(oOrder.oMember.get_sProp("ShopCustomerComment", ""));
                        oSalesOrder.oMember.set_Prop("HeaderText", sText);
                    }
                    else if (lComment == 3) // Memo
                    {
                        oSalesOrder.oMember.set_Prop("MemoText", "<DIV>" + oOrder.oMember.get_sProp("ShopCustomerComment", "") + "</DIV>");
                    }
                }

                //Status
                int lOrderStateVal = oShopConnectorConfig.oMember.get_lProp("NewSalesOrderState", 0);
                // 0 means not configured; the order keeps its state from creation.
                if (lOrderStateVal != 0)
                {
                    oSalesOrder.oMember.set_Prop("ManualOrderState", lOrderStateVal);
                }

                //Auftragsquelle
                string sOrderSource = oShopConnectorConfig.oMember.get_sProp("OrderSource", "");
                if (sOrderSource.bIsNotNullOrEmpty())
                {
                    oSalesOrder.oMember.set_Prop("OrderSource", sOrderSource);
                }

                //Save SaleOrder
                oEventParams.set_Prop("SalesOrder", oSalesOrder);
                oEventParams.set_Prop("ShopConnectorOrder", oOrder);
                oEventParams.set_Prop("OrderPositions", rsOrderPos);

                dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopConnectorInitSalesOrder", "SaveSalesOrder", "", oEventParams);

                // The first save uses false as the last argument and, judging by the messages,
                // creates the order initially. Only when it succeeds are the final save and the
                // shop order's state update attempted.
                if ((SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false) == 0))
                {
                    String sMessage = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Verkaufsbeleg konnte nicht initial erstellt werden. Bitte prüfen Sie unter anderem die gesetzte Belegart in den Importeinstellungen des Shops");
                    sMessage += oSalesOrder.oMember.get_sProp("Message", "");
                    oClientInfo.oErrors.bAdd(sMessage);
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, sMessage, null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                }
                else
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Verkaufsbeleg wurde erstellt.", null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                    bool bPreventFinalSave = oShopConnectorConfig.oMember.get_bProp("PreventFinalSave", false);

                    // The final save runs only when every position had a product and
                    // PreventFinalSave is off; missing products produce an extra log entry
                    // instead.
                    if (!bSetEmptyProducts && !bPreventFinalSave)
                    {
                        if (SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true) == 0)
                        {
                            String sMessage = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Verkaufsbeleg konnte nicht final gespeichert werden.");
                            oClientInfo.oErrors.bAdd(sMessage);
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, sMessage, null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                        }
                    }
                    else
                    {
                        if (bSetEmptyProducts == true)
                        {
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Der Verkaufsauftrag konnte wegen fehlenden Artikeln nicht final gespeichert werden.", null, 0, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                        }
                    }
                    // The shop order is marked as imported even when the final save above failed
                    // or was skipped.
                    oOrder.oMember.set_Prop("OrderState", wfEnumOrderState.wfOrderStateImported);
                    if (!oOrder.bSave(oClientInfo))
                    {
                        ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Der Status der Bestellung konnte nicht aktualisiert werden.", null, 0, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    }
                    else
                    {
                        // After the shop order state is saved, the sales order is saved once more
                        // unless PreventFinalSave is on. With all products mapped this repeats the
                        // final save; with missing products it repeats the initial-style save.
                        if (!bPreventFinalSave)
                        {
                            if (!bSetEmptyProducts)
                            {
                                SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true);
                            }
                            else
                            {
                                SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false);
                            }
                        }
                    }
                }
            }
            catch (Exception exLocal)
            {
                // Any exception in the flow is logged with its message and exception object, and
                // null is returned, even if the order was already saved.
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, exLocal.Message, exLocal, 1, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return null;
            }

            return oSalesOrder;
        }

        /// <summary>
        /// Builds one product position and adds it to the order. The product is assigned first,
        /// then quantity, optional DIV-wrapped text, name, variant, position number, price and
        /// warehouse are set on top. With bUseShopPrice the given price and discount are stored;
        /// otherwise the product price is refreshed before adding and the whole order is
        /// recalculated after adding. Exceptions are only logged, so the caller cannot tell that a
        /// position is missing.
        /// </summary>
        private static void AddSalesOrderProductPosition(ClientInfo oClientInfo, ref SalesOrder oSalesOrder, int lPosition, int lProductID, int lVariantID, Decimal cProductUnitPrice, Decimal cQuantity, Decimal cProductDiscount,
            bool bUseShopPrice, String sAdditionalText = "", String sName1 = "", int lWarehouseID = 0)
        {
            try
            {
                SalesOrderPos oPos = new SalesOrderPos();
                oPos.gbNew(oClientInfo, dorrador.TalsaLor.Sales.Orders.PublicEnums.wfEnumSalesPosTypes.wfSalesPosProduct);
                SalesOrderPosMethods.gbSetProduct(oClientInfo, oSalesOrder, oPos, lProductID);
                oPos.oMember.set_Prop("Quantity", cQuantity);

                if (sAdditionalText.bIsNotNullOrEmpty())
                {
                    oPos.oMember.set_Prop("PosText", "<DIV>" + sAdditionalText + "</DIV>");
                }

                if (sName1.bIsNotNullOrEmpty())
                {
                    oPos.oMember.set_Prop("Name1", sName1);
                }

                // A variant gets its own entry carrying the same quantity as Quantity and
                // BaseQuantity; 0 or less adds no variant.
                if (lVariantID > 0)
                {
                    SalesOrderPosVar oVar = new SalesOrderPosVar();
                    oVar.oMember.set_Prop("Quantity", cQuantity);
                    oVar.oMember.set_Prop("VariantID", lVariantID);
                    oVar.oMember.set_Prop("BaseQuantity", cQuantity);
                    oPos.Variants.Add(oVar);
                }

                oPos.oMember.set_Prop("PosNumber", lPosition);

                if (bUseShopPrice)
                {
                    oPos.oMember.set_Prop("Price", cProductUnitPrice);
                    oPos.oMember.set_Prop("Discount", cProductDiscount);
                }
                else
                {
                    SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, oSalesOrder, oPos);
                }

                // 0 or less keeps the warehouse chosen during product assignment.
                if (lWarehouseID > 0)
                {
                    oPos.oMember.set_Prop("WarehouseID", lWarehouseID);
                }

                oSalesOrder.Positions.bAdd(oPos);
                // The recalculation runs after bAdd, so the order totals include the new
                // position's refreshed price.
                if (!bUseShopPrice)
                {
                    SalesOrderMethods.gbRecalcOrder(oClientInfo, oSalesOrder);
                }
                oPos = null;
            }
            catch (Exception exLocal)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, exLocal.Message, exLocal, 1, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
        }

        /// <summary>
        /// Sets the order's payment address from the shop order stored under lConnectorOrderID in
        /// tdSCOrders. The stored shop address ID is mapped through tdSCAddresses to an address ID,
        /// which is applied only when it is positive and differs from the order's AddressID. Empty
        /// or "0" shop addresses leave the order unchanged, and the method always returns true.
        /// </summary>
        public static bool gbSetSalesOrderPaymentAddress(ClientInfo oClientInfo, ref SalesOrder oSalesOrder, int lConnectorOrderID)
        {
            int lAddressID = 0;
            int lSAAddressID = oSalesOrder.oMember.get_lProp("AddressID", 0);

            string sShopPaymentAddress = DataMethods.gsGetDBValue(oClientInfo, "ShopPaymentAddress", "tdSCOrders", "ConnectorOrderID=" + lConnectorOrderID.ToString(), "");
            if (sShopPaymentAddress.bIsNotNullOrEmpty() && sShopPaymentAddress != "0")
            {
                lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSCAddresses", "ShopAddressID=" + sShopPaymentAddress.gs2Sql(), 0);
            }

            if (lAddressID > 0 && lAddressID != lSAAddressID)
            {
                SalesOrderMethods.gbSetPaymentAddressID(oClientInfo, oSalesOrder, lAddressID);
            }

            return true;
        }

        /// <summary>
        /// Works like gbSetSalesOrderPaymentAddress for the delivery address, with an extra
        /// condition: the stored SAState of the shop order must be 1. With any other state, or an
        /// empty or "0" shop shipping address, the order is left unchanged; the method always
        /// returns true.
        /// </summary>
        public static bool gbSetSalesOrderShippingAddress(ClientInfo oClientInfo, ref SalesOrder oSalesOrder, int lConnectorOrderID)
        {
            int lAddressID = 0;
            int lSAAddressID = oSalesOrder.oMember.get_lProp("AddressID", 0);

            string sShopShippingAddress = DataMethods.gsGetDBValue(oClientInfo, "ShopShippingAddress", "tdSCOrders", "ConnectorOrderID=" + lConnectorOrderID.ToString(), "");
            int lSAState = DataMethods.glGetDBValue(oClientInfo, "SAState", "tdSCOrders", "ConnectorOrderID=" + lConnectorOrderID.ToString(), 0);

            if (lSAState == 1 && sShopShippingAddress.bIsNotNullOrEmpty() && sShopShippingAddress != "0")
            {
                lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdSCAddresses", "ShopAddressID=" + sShopShippingAddress.gs2Sql(), 0);
                // An address equal to the order's AddressID is not set again as the delivery
                // address.
                if (lAddressID > 0 && lAddressID != lSAAddressID)
                {
                    SalesOrderMethods.gbSetDeliveryAddressID(oClientInfo, oSalesOrder, lAddressID);
                }
            }
            return true;
        }
    }
}
