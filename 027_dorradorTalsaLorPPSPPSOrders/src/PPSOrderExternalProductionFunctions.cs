/*
 * Creates, or reuses and updates, a purchase order position that covers an external production
 * position of a production order. The single static method first filters by position type and
 * checks the position's external supplier, product and variant fields. It then adjusts the
 * quantity: components are reduced by stock, and work processes are converted by a formula. Next
 * it compares any purchase position already linked to the production position against the current
 * data; if anything differs, it builds a new purchase position on a reused or new order, and
 * otherwise it reloads the linked one. Finally it derives a delivery date, saves the order and
 * records the order ID in the session cache and the position ID in a user preference. Every
 * failure adds an entry to the client's error collection and returns false.
 */
using System;
using System.Collections.Generic;

using dorrador.TalsaLor.Purchase.Orders;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;

using dorrador.TalsaLor.Stock.StockMain;
using dorrador.TalsaLor.Base.ProductUnits;

using dorrador.Sys.Eval;
using PPSEnums = dorrador.TalsaLor.PPS.PPSEnums;
using wfEnumDataSources = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;
using dorrador.Sys;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Stateless holder of the static entry point; state shared between calls lives only in the
    /// session cache key "PurchaseOrderIDs" and the user preference row
    /// 'TempCreatedPPSPosForExternal', both appended to on each successful save.
    /// </summary>
    public class PPSOrderExternalProductionFunctions
    {
        /// <summary>
        /// Erzeugt einen Einkaufsauftrag für vorhandene Fremdfertigungspositionen
        /// </summary>
        /// <param name="oclientInfo">ClientInfo</param>
        /// <param name="oPPSOrder">Aktueller Fertigungsauftrag</param>
        /// <param name="oPPSOrderPos">Aktuelle Arbeitsplanposition.</param>
        /// <returns>Erfolg</returns>
        public static bool gbCreateExternalOrder(  ClientInfo  oclientInfo,  PPSOrder  oPPSOrder,  PPSOrderPos  oPPSOrderPos,
                                              decimal cQuantity,  decimal cCurrentQuantity)
        {
            // The whole body sits in this try, so any exception becomes an error entry carrying
            // the exception message and a false result instead of propagating to the caller.
            try
            {
            PurchaseOrder oOrder;
            PurchaseOrderPos oOrderPos = null;
            int lResourceID, lProductID, lVariantID;
            decimal cOrderQuantity = 0;
           
            int lPurchaseOrderID;
            bool bOrderChanged = false;

            // Only work-process and component positions go on; every other position type returns
            // true with nothing done, so callers may pass any position without checking its type
            // first.
            if (oPPSOrderPos.lComponentPosTypeID != PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess  &  oPPSOrderPos.lComponentPosTypeID != PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent)
                return true;

            // Positions for which lIsExternalNoInfoPos returns anything other than -1 are also
            // skipped with success and get no purchase order.
            if (oPPSOrderPos.lIsExternalNoInfoPos(oclientInfo) != -1)
                return true;

            

            // The event object carries the incoming order, position and both quantities before any
            // validation or conversion has been applied to them.
            var oEventInfo = new dorrador.Sys.Tools.DynamicObject();
            oEventInfo.set_Prop("PPSOrder", oPPSOrder);
            oEventInfo.set_Prop("PPSOrderPos", oPPSOrderPos);
            oEventInfo.set_Prop("Quantity", cQuantity);
            oEventInfo.set_Prop("CurrentQuantity", cCurrentQuantity);

            // The result of this before event is not checked, and cQuantity is not read back from
            // the event object, so a handler cannot stop the method or change the quantity here.
            SysEvents.gbRaiseBeforeEventObject(oclientInfo, "PPSOrderCreateExternalOrder", "CreateExternalOrder", "", oEventInfo);
            
            // Supplier, product and variant come from the position's member properties and default
            // to 0 when absent; a zero supplier or product aborts below with a translated message.
            lResourceID = oPPSOrderPos.oMember.get_lProp("ExternalSupplierID", 0);
            lProductID = oPPSOrderPos.oMember.get_lProp("ExternalProductID", 0);
            lVariantID = oPPSOrderPos.oMember.get_lProp("ExternalVariantID", 0);

            if (lResourceID == 0)
            {
                oclientInfo.oErrors.bAdd(Dictionary.gsTranslate(oclientInfo, "Der Fremdferigungsauftrag konnte nicht angelegt werden, da kein Lieferant hinterlegt ist."));
                return false;
            }

            if (lProductID == 0)
            {
                oclientInfo.oErrors.bAdd(Dictionary.gsTranslate(oclientInfo, "Der Fremdferigungsauftrag konnte nicht angelegt werden, da kein Artikel hinterlegt ist."));
                return false;
            }

            //Prüfen, ob bei der externen Position Kon Varianten und die Varinante gesetzt ist.
            bool bIsConfigVar = false;
            // gbGetMainVariantInfo fills bIsConfigVar by reference; for a product with
            // configurable variants a nonzero variant ID is required, otherwise creation fails.
            StockProductInfo.gbGetMainVariantInfo(oclientInfo, lProductID, ref bIsConfigVar);

            if (bIsConfigVar && lVariantID == 0)
            {
                oclientInfo.oErrors.bAdd(Dictionary.gsTranslate(oclientInfo, "Der Fremdfertigungsauftrag konnte nicht angelegt werden, da Variantendefintion nicht vollständig ist."));
                return false;
            }


            //Besondere Behandlung bei Komponenten
            // DefaultReduceQuantityExternalProduction
            // - Nichts von Vorhandenem abziehen
            // - Bei LIefertermin Nicht reservierbar min bestellen, alles bestellen
            // - von gesamten Lagerbestand abziehen
            // - auch nicht reservierte vom aktuellen Auftrag abziehen
            // - Nicht bestellen
            if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent)
            {
                // The reduction mode is a PPS property looked up per production order
                // configuration, defaulting to 0; it decides how much of the needed quantity is
                // taken from existing stock.
                int lReduceComponentQuantity = PPSOrderFunctions.glGetPPSProperty(oclientInfo,
                    "DefaultReduceQuantityExternalProduction", 0, oPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0));
                decimal cReduce = 0;

                // Modes 0 and 1, and any value without a case, leave cReduce at 0, so the full
                // quantity is ordered.
                switch (lReduceComponentQuantity)
                {
                    case 0: //nichts
                    case 1: //Freigabe erforderl.
                        break;
                    case 2: //Lagerbestand
                        // Mode 2 subtracts the whole stock of the product; for example, a need of
                        // 10 with stock 4 orders 6.
                        cReduce = StockProductInfo.gcGetProductStock(oclientInfo, lProductID, 0, "");
                        break;
                    case 3: //reserv. Bestand bei Auftrag
                        // Mode 3 starts from available stock and adds the summed planning
                        // quantities with PlanningType=6 for this position. For example, with
                        // available 3, planned 2 and a need of 10, the order is for 5.
                        cReduce = StockProductInfo.gcGetProductAvailableStock(oclientInfo, lProductID, 0, "");
                        decimal cDummy = DataMethods.gcGetDBValue(oclientInfo, "SUM(Quantity)", "tdProductPlanning", "PlanningType=6"
                            + " AND OrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), 0, wfEnumDataSources.wfDataSourceClient);

                        cReduce += cDummy;

                        break;
                    case 4: //nie bestellen
                        // Mode 4 never orders anything for components and reports success.
                        return true;
                }

                cQuantity -= cReduce;

                // When stock covers the whole need, for example a need of 10 with stock 12 giving
                // -2, nothing is ordered and the method succeeds.
                if (cQuantity <= 0)
                    return true;

            }
            else if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
            {
                // The unit conversion formula is only applied when the work process carries one;
                // without it, both quantities stay in the unit they were passed in.
                string sFormula = oPPSOrderPos.oMember.get_sProp("ExternalUnitConverionFormula", "");
                if (!string.IsNullOrEmpty(sFormula))
                {
                    

                    // One evaluator instance is used for both the total and the current quantity
                    // conversions below.
                    EvalFunctions oEval = new dorrador.Sys.Eval.EvalFunctions();

                    // The $Quantity$ placeholder is replaced by the quantity's text, and a leading
                    // '=' is dropped before evaluation; for example, "=$Quantity$*2" with quantity
                    // 5 evaluates "5*2" to 10.
                    sFormula = StringFunctions.Replace(sFormula, "$Quantity$", DataTypeFunctions.Str(cQuantity), false);

                    if (StringFunctions.Left(sFormula, 1) == "=")
                        sFormula = StringFunctions.Right(sFormula, sFormula.Length - 1);

                    decimal cQ = 0;
                    try
                    {
                        cQ = DataTypeFunctions.gcCCur(oEval.Evaluate(sFormula));
                    }
                    catch
                    {
                        // A formula that cannot be evaluated for the total quantity aborts
                        // creation with an error.
                        oclientInfo.oErrors.bAdd(Dictionary.gsTranslate(oclientInfo, "Fehler beim Umrechnen der zu bestellenden Fremdfertigungsmenge. Bitte Umrechnungsformel prüfen."));
                        return false;
                    }
                    cQuantity = cQ;

                    
                    // The formula is read again from the member because sFormula already holds the
                    // substituted text from the first pass; this pass converts cCurrentQuantity.
                    sFormula = StringFunctions.Replace(oPPSOrderPos.oMember.get_sProp("ExternalUnitConverionFormula", ""), "$Quantity$", DataTypeFunctions.Str(cCurrentQuantity), false);

                    if (StringFunctions.Left(sFormula, 1) == "=")
                        sFormula = StringFunctions.Right(sFormula, sFormula.Length - 1);

                    cQ = 0;
                    try
                    {
                        cQ = DataTypeFunctions.gcCCur(oEval.Evaluate(sFormula));
                    }
                    catch
                    {
                        // For the current quantity, an evaluation failure is tolerated when that
                        // quantity is 0 and is treated as a converted 0; a failure with any other
                        // value aborts.
                        if (cCurrentQuantity == 0)
                        {
                            cQ = 0;
                        }
                        else
                        {
                            oclientInfo.oErrors.bAdd(Dictionary.gsTranslate(oclientInfo, "Fehler beim Umrechnen der zu bestellenden Fremdfertigungsmenge. Bitte Umrechnungsformel prüfen."));
                            return false;
                        }
                    }
                    cCurrentQuantity = cQ;
                }

            }



            //Beim Terminieren direkten Einkaufsauftrag vorhanden, dann neuer Einkaufsauftrag
            //Wenn WP-Positionen geändert sind, dann neuer ExEinkaufsauftrag
            bOrderChanged = false;

            // These parameters feed the lookups below and are later extended with OrderPosID,
            // SupplierID and OrderType as the method proceeds.
            QueryParams oParams = new QueryParams();
            oParams.AddParam("PPSOrderPosID", oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0));
            oParams.AddParam("PPSSubOrderID", oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0));

            // Finds a purchase position already linked to this production position, or 0. Despite
            // its name, the variable holds a purchase position ID here and is overwritten with the
            // saved order ID at the end.
            lPurchaseOrderID = DataMethods.glGetDBValuePQ(oclientInfo, "OrderPosID", "tdPurchaseOrderPos", "PPSOrderPosID=@PPSOrderPosID",
                                                        oParams, 0, wfEnumDataSources.wfDataSourceClient);

            //Auftag zum aktuellen Fertigungsauftrag vorhanden
            if (lPurchaseOrderID > 0)
            {
                oParams.AddParam("OrderPosID", lPurchaseOrderID);

                // The linked order's supplier is compared with the current external supplier; a
                // mismatch forces a new purchase position.
                int lSupplierID = DataMethods.glGetDBValuePQ(oclientInfo, "SupplierID", "tdPurchaseOrders po INNER JOIN tdPurchaseOrderPos pop ON po.OrderID=pop.OrderID",
                                                            "pop.OrderPosID=@OrderPosID", oParams, 0, wfEnumDataSources.wfDataSourceClient);
                if (lSupplierID != lResourceID)
                    bOrderChanged = true;

                // A different product on the linked purchase position also forces a new position.
                int lPosProductID = DataMethods.glGetDBValuePQ(oclientInfo, "ProductID", "tdPurchaseOrderPos",
                                                            "OrderPosID=@OrderPosID", oParams, 0, wfEnumDataSources.wfDataSourceClient);
                if (lPosProductID != lProductID)
                    bOrderChanged = true;

                decimal cOrderPosQuantity = DataMethods.gcGetDBValuePQ(oclientInfo, "BaseQuantity", "tdPurchaseOrderPos",
                                                        "OrderPosID=@OrderPosID", oParams, 0, wfEnumDataSources.wfDataSourceClient);

                // The linked base quantity must equal the net need cQuantity minus
                // cCurrentQuantity; for example, 10 minus 4 must match a stored 6, or a new
                // position is created.
                if (cOrderPosQuantity != (cQuantity - cCurrentQuantity))
                    bOrderChanged = true;

                FastRecordset oPPSPosRS;

                // The expected set comes from the child positions of a work process, or from the
                // positions of the sub-order for a component, filtered on ExternalProduction IN
                // (-1,10). Each row gets a Found column starting at 0.
                if(oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
                    oPPSPosRS = DataMethods.gfrsGetFastRecordsetPQ(oclientInfo, "ReferenceKeyID,ReferenceKeyVariantID,BaseQuantity,0 as Found",
                                                               "tdPPSOrderPositions", "ParentPosID=@PPSOrderPosID AND ExternalProduction IN (-1,10)", 
                                                               oParams);
                else
                    oPPSPosRS = DataMethods.gfrsGetFastRecordsetPQ(oclientInfo, "ReferenceKeyID,ReferenceKeyVariantID,BaseQuantity,0 as Found",
                                                               "tdPPSOrderPositions", "PPSOrderID=@PPSSubOrderID AND ExternalProduction IN (-1,10)", 
                                                               oParams);


                // The actual set is the positions of the external production order that is tied to
                // the linked purchase position, again with a Found column starting at 0.
                FastRecordset oPOPRS = DataMethods.gfrsGetFastRecordsetPQ(oclientInfo, "ProductID,VariantID,BaseQuantity,0 as Found",
                        "tdExternalProductionOrderPos", "OrderID=(SELECT OrderID FROM tdExternalProductionOrders WHERE PurchaseOrderPosID=@OrderPosID)", 
                        oParams);


                // A production row is marked found when any external row has the same product,
                // variant and base quantity, all compared through lValue.
                oPPSPosRS.MoveFirst();
                while (!oPPSPosRS.EOF)
                {
                    oPOPRS.MoveFirst();
                    while (!oPOPRS.EOF)
                    {
                        if (oPPSPosRS[0].lValue == oPOPRS[0].lValue && oPPSPosRS[1].lValue == oPOPRS[1].lValue && oPPSPosRS[2].lValue == oPOPRS[2].lValue)
                        {
                            oPPSPosRS[3].Value = -1;
                            break;
                        }
                        oPOPRS.MoveNext();
                    }
                    oPPSPosRS.MoveNext();
                }

                // The reverse pass marks external rows that have a matching production row, so the
                // two passes together compare both sets in both directions. Duplicates are not
                // counted, so two equal production rows can both match one external row.
                oPOPRS.MoveFirst();
                while (!oPOPRS.EOF)
                {
                    oPPSPosRS.MoveFirst();
                    while (!oPPSPosRS.EOF)
                    {
                        if (oPPSPosRS[0].lValue == oPOPRS[0].lValue && oPPSPosRS[1].lValue == oPOPRS[1].lValue && oPPSPosRS[2].lValue == oPOPRS[2].lValue)
                        {
                            oPOPRS[3].Value = -1;
                            break;
                        }
                        oPPSPosRS.MoveNext();
                    }
                    oPOPRS.MoveNext();
                }

                // Both cursors are reset before the scans below; the production rows are only
                // scanned when every external row was matched.
                oPOPRS.MoveFirst();
                oPPSPosRS.MoveFirst();

                while (!oPOPRS.EOF)
                {
                    // Any unmatched row on either side means the work content differs and sets
                    // bOrderChanged.
                    if (oPOPRS[3].lValue == 0)
                    {
                        bOrderChanged = true;
                        break;
                    }
                    oPOPRS.MoveNext();
                }
                if(!bOrderChanged)
                {
                    while (!oPPSPosRS.EOF)
                    {
                        if (oPPSPosRS[3].lValue == 0)
                        {
                            bOrderChanged = true;
                            break;
                        }
                        oPPSPosRS.MoveNext();
                    }
                }

            }
            else
                bOrderChanged = true;

            // The old delivery date stays dtNull on the new-position path, which keeps the change
            // event at the end limited to a reused existing position.
            DateTime dtDeliveryDateOld = DataTypeFunctions.dtNull;
            
            // This instance is replaced in the changed branch and loaded in the unchanged branch;
            // both paths end with a usable order.
            oOrder = new PurchaseOrder();
            if (bOrderChanged)
            {
                //wenn KreateOrder nicht von TakeOver Positionen auftuft, dann neuer Order einer der Order zu finden ist
                int lOrderType = GeneralProperties.glGetGeneralProperty(oclientInfo, 
                    "CreateExternalOrder_OrderType", null, 0, 0);
                // A general property of 0 selects order type 2 as the default.
                if (lOrderType == 0)
                    lOrderType = 2;

                // Null means no order has been chosen yet, so the summarizing lookup below can
                // fill it and the fallback can detect that it did not.
                oOrder = null;

                //Prüfen, ob ein bestehender Fremdfertigungsauftrag genutz wird.
                if (PPSOrderFunctions.glGetPPSProperty(oclientInfo, "PPSExternalSummerizeSuppliers", 0,
                    oPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0)) != 0)
                {
                    // When summarizing by supplier is enabled, orders saved earlier in this
                    // session are searched for one with the same order type and supplier. A match
                    // lets several external positions for one supplier end up on a single purchase
                    // order.
                    string sOrderIDs = oclientInfo.oSessionCache.gsGetValue("PPSOrderExternalProductionFunctions", "string", "PurchaseOrderIDs", "");
                    if (!string.IsNullOrEmpty(sOrderIDs))
                    {
                        oParams.AddParam("SupplierID", lResourceID);
                        oParams.AddParam("OrderType", lOrderType);
                        int lCreatedOrderID = DataMethods.glGetDBValuePQ(oclientInfo, "OrderID", "tdPurchaseOrders",
                            "OrderType=@OrderType AND SupplierID=@SupplierID AND OrderID IN (" + sOrderIDs + ")", oParams, 0, wfEnumDataSources.wfDataSourceClient);

                        //Wenn Bestellung gefunden, diese übernehmen
                        if (lCreatedOrderID > 0)
                        {
                            oOrder = new PurchaseOrder();
                            // A found order that fails to load aborts the whole creation instead
                            // of silently falling back to a new order.
                            if (!oOrder.gbLoad(oclientInfo, lCreatedOrderID))
                            {
                                oclientInfo.oErrors.bAdd(Dictionary.gsTranslate(oclientInfo, "Bestehende Bestellung konnte nicht geladen werden."));
                                return false;
                            }
                        }
                    }

                }
                //Wenn nichts gefunden eine neue Bestellung
                if (oOrder == null)
                {
                    oOrder = new PurchaseOrder();
                    oOrder.gbNew(oclientInfo);

                    // A new order needs its type initialized and supplier set, in that order;
                    // either failure returns false with no message added here.
                    if (!oOrder.gbInitOrderType(oclientInfo, lOrderType))
                        return false;
                    if (!PurchaseOrderMethods.gbSetSupplier(oclientInfo, oOrder, lResourceID))
                        return false;
                }

                // The production order's project is copied to the purchase order only when it is
                // nonzero, so an existing project on a reused order is not cleared.
                if (oPPSOrder.oMember.get_lProp("ProjectID", 0) != 0)
                    oOrder.oMember.set_Prop("ProjectID", oPPSOrder.oMember.get_lProp("ProjectID", 0));

                //Erstmal speichern
                PurchaseOrderMethodsT.glSavePurchaseOrder(oclientInfo, oOrder, false);

                // The new purchase position is created as a product position, and its product is
                // set before the quantity so that the product's units are available.
                oOrderPos = new PurchaseOrderPos();
                if (!oOrderPos.gbNew(oclientInfo, dorrador.TalsaLor.Purchase.Orders.PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeProduct))
                    return false;
                if (!PurchaseOrderPosMethods.gbSetProduct(oclientInfo, oOrder, oOrderPos, lProductID, true))
                    return false;
                

                //Umrechnen in Basiseinheit
                string sUnits = oOrderPos.oMember.get_sProp("BaseUnit", "");
                // The net need, cQuantity minus cCurrentQuantity, is converted from the position's
                // Unit into cOrderQuantity, with sUnits passed by reference and starting from
                // BaseUnit.
                ProductUnit.gbConvertToTargetUnit(oclientInfo, cQuantity - cCurrentQuantity, oOrderPos.oMember.get_sProp("Unit", ""), lProductID, ref cOrderQuantity, ref sUnits);
                oOrderPos.oMember.set_Prop("Quantity", cOrderQuantity);

                // This back-reference is what the lookup on tdPurchaseOrderPos finds on later
                // calls for the same production position.
                oOrderPos.oMember.set_Prop("PPSOrderPosID", oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0));


                //Variantenbestellung erstellen
                if (lVariantID > 0)
                {

                    // For a variant product, a variant line with the same converted quantity is
                    // added to the position.
                    PurchaseOrderPosVar oPPSPosVar = new PurchaseOrderPosVar();
                    oPPSPosVar.oMember.set_Prop("VariantID", lVariantID);
                    oPPSPosVar.oMember.set_Prop("Quantity", cOrderQuantity);
                    oOrderPos.Variants.Add(oPPSPosVar);
                }



                //Prüfen ob Komponente einem anderen Auftrag angehört
                if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent)
                {
                    // A component belonging to a different production order than the one passed in
                    // gets the passed order's ID on its purchase position.
                    if (oPPSOrder.oMember.get_lProp("PPSOrderID", 0) != oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0))
                        oOrderPos.oMember.set_Prop("PPSOrderID", oPPSOrder.oMember.get_lProp("PPSOrderID", 0));
                }


                // ExternalProduction is set to -1, one of the values the position recordsets above
                // filter on.
                oOrderPos.oMember.set_Prop("ExternalProduction", -1);





                // The text mode is a PPS property per configuration: 0 and unknown values copy the
                // description, 1 keeps the product text set by gbSetProduct, and 2 clears it.
                int lProposalTextType = PPSOrderFunctions.glGetPPSProperty(oclientInfo,
                                                       "PPSPurchasePosText", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""));

                switch (lProposalTextType)
                {
                    case 0: // Von der Arbeitsplanposition
                        oOrderPos.oMember.set_Prop("PosText", oPPSOrderPos.oMember.get_sProp("DescriptionText", ""));
                        break;
                    case 1: // Original Text aus dem Artikel
                        break;
                    case 2: // Kein Text übernehmen
                        oOrderPos.oMember.set_Prop("PosText", "");
                        break;
                    case 3: // Alles übernehmen
                        // Mode 3 joins description and memo with "<br>" only when both are filled;
                        // "A" and "B" give "A<br>B", while "" and "B" give "B".
                        string sText = oPPSOrderPos.oMember.get_sProp("DescriptionText", "");
                        string sMemoText = oPPSOrderPos.oMember.get_sProp("MemoText", "");
                        if (sMemoText.bIsNotNullOrEmpty())
                        {
                            if (sText.bIsNotNullOrEmpty())
                                sText += "<br>";
                            sText += sMemoText;
                        }
                        oOrderPos.oMember.set_Prop("PosText", sText);
                        break;
                    default:
                        oOrderPos.oMember.set_Prop("PosText", oPPSOrderPos.oMember.get_sProp("DescriptionText", ""));
                        break;
                }


                // The price is refreshed after product, quantity and text are set, so it reflects
                // the final quantity.
                PurchaseOrderPosMethods.gbRefreshProductPrice(oclientInfo, oOrder, oOrderPos);


                // Adding the position before renumbering lets gbRenumberPos include it in the
                // order's numbering.
                oOrder.Positions.bAdd(oOrderPos);
                PurchaseOrderMethods.gbRenumberPos(oclientInfo, oOrder);
            }
            else
            {


                // In the unchanged branch, fresh parameters hold only the linked purchase position
                // ID, and the order containing that position is loaded.
                oParams = new QueryParams();
                oParams.AddParam("OrderPosID", lPurchaseOrderID);


                int lOrderID = DataMethods.glGetDBValuePQ(oclientInfo, "OrderID", "tdPurchaseOrderPos", "OrderPosID=@OrderPosID", oParams, 0, wfEnumDataSources.wfDataSourceClient);
                oOrder.gbLoad(oclientInfo, lOrderID);

                // The linked position is found in the loaded order by its OrderPosID; if it is not
                // found, the method fails with a message.
                foreach (PurchaseOrderPos oPPosTmp in oOrder.Positions)
                {
                    if (oPPosTmp.oMember.get_lProp("OrderPosID", 0) == lPurchaseOrderID)
                    {
                        oOrderPos = oPPosTmp;
                        break;
                    }
                }

                if (oOrderPos == null)
                {
                    oclientInfo.oErrors.bAdd(Dictionary.gsTranslate(oclientInfo, "Die Einkaufsposition der Fremdfertigung konnte nicht gefunden werden."));
                    return false;
                }

                //Sonst alten Lieferterin merken für Event
                dtDeliveryDateOld = oOrderPos.oMember.get_dtProp("DeliveryDate", new DateTime(0));


            }

            DateTime dtDeliveryDate;

            QueryParams clsParams = new QueryParams();

            // Delivery mode 1 takes the latest workplan end date; every other value takes the
            // earliest start date.
            int lDelMode = PPSOrderFunctions.glGetPPSProperty(oclientInfo,
                                   "PPSDeliveryDateExternalOrders", 0, oPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0));
            string sMinMax;
            switch (lDelMode)
            {
                case 1: //Ende des letzten Fertigungsschritts
                    sMinMax = "MAX(EndDate)";
                    break;
                case 2: //Start des ersten Fertigungsschritts
                default:
                    sMinMax = "MIN(StartDate)";
                    break;
            }


            DateTime dtOperationDate = DateTime.MinValue;

            // The date is first looked up from the workplan positions of the linked production
            // position. If that gives no valid date, it falls back to all workplans of the
            // production order.
            if (oOrderPos.oMember.get_lProp("PPSOrderPosID", 0) != 0)
            {
                clsParams.AddParam("PPSOrderPosID", oOrderPos.oMember.get_lProp("PPSOrderPosID", 0));

                dtOperationDate = DataMethods.gdtGetDBValuePQ(oclientInfo, sMinMax, "tdPPSOrderWorkplanPositions",
                    "PPSOrderPosID=@PPSOrderPosID", clsParams, new DateTime(0), wfEnumDataSources.wfDataSourceClient);

                // Parameters are removed after each lookup so clsParams can be reused for the next
                // query and for the user preference queries below.
                clsParams.RemoveParam("PPSOrderPosID");
            }
            if (!DataTypeFunctions.gbDate(dtOperationDate) && oOrderPos.oMember.get_lProp("PPSOrderID", 0) != 0)
            {
                clsParams.AddParam("PPSOrderID", oOrderPos.oMember.get_lProp("PPSOrderID", 0));

                dtOperationDate = DataMethods.gdtGetDBValuePQ(oclientInfo, sMinMax, "tdPPSOrderWorkplans",
                                                      "PPSOrderID=@PPSOrderID", clsParams, new DateTime(0), wfEnumDataSources.wfDataSourceClient);

                clsParams.RemoveParam("PPSOrderID");
            }


            //EVENT Lasen Lieferetermin
            DynamicObject oDeliveryDateInfo = new DynamicObject();
            // The after event gets both dates and the order; DeliveryDateNew is read back only
            // when the raise returns true, letting a handler replace the date.
            oDeliveryDateInfo.set_Prop("PPSOrder", oPPSOrder);
            oDeliveryDateInfo.set_Prop("PurchaseOrder", oOrder);
            oDeliveryDateInfo.set_Prop("DeliveryDateOld", dtDeliveryDateOld);
            oDeliveryDateInfo.set_Prop("DeliveryDateNew", dtOperationDate);

            if (SysEvents.gbRaiseAfterEventObject(oclientInfo, "PPSOrderCreateExternalOrder", "SetDeliveryDate", "", oDeliveryDateInfo))
                dtOperationDate = oDeliveryDateInfo.get_dtProp("DeliveryDateNew", new DateTime(0));
            //EVENT

            if (DataTypeFunctions.gbDate(dtOperationDate))
            {
                // Only the date part is stored. The order header date is set only for a new
                // position, so a reused order keeps its header date.
                oOrderPos.oMember.set_Prop("DeliveryDate", dtOperationDate.Date);
                if (bOrderChanged)
                    oOrder.oMember.set_Prop("DeliveryDate", dtOperationDate.Date);
            }

            // The final save returns the order ID, and 0 means failure; the order's Message
            // property is appended to the error text.
            lPurchaseOrderID = PurchaseOrderMethodsT.glSavePurchaseOrder(oclientInfo, oOrder, true);

            if (lPurchaseOrderID == 0)
            {
                oclientInfo.oErrors.bAdd(Dictionary.gsTranslate(oclientInfo, "Fehler bei der Speicherung des Fremdferigungsauftrags:") + 
                    oOrder.oMember.get_sProp("Message", ""));
                return false;
            }


            //Angelegte Order merken zum verweden in nachfolgenden Aufrufen
            string sPurchaseOrderIDs = oclientInfo.oSessionCache.gsGetValue("PPSOrderExternalProductionFunctions", "string", "PurchaseOrderIDs", "");
            // The saved order ID is appended to the comma list that the summarizing lookup reads,
            // and it is appended even if already present; for example, "5" becomes "5,7".
            if (sPurchaseOrderIDs.Length == 0)
            {
                sPurchaseOrderIDs = DataTypeFunctions.gsCStr(lPurchaseOrderID);
            }
            else
            {
                sPurchaseOrderIDs = sPurchaseOrderIDs + "," + DataTypeFunctions.gsCStr(lPurchaseOrderID);
            }
            oclientInfo.oSessionCache.gbSetValue("PPSOrderExternalProductionFunctions", "string", "PurchaseOrderIDs", sPurchaseOrderIDs);



            //Am Benutzer eine Liste der Arbeitsplanpositione speichern, für die Einkaufsposition erzeugt wurden
            clsParams.AddParam("UserName", oclientInfo.oClientProperties.sCurrentUser);

            // A user preference holds a semicolon list of production position IDs that got
            // purchase positions, for example "12;15" becomes "12;15;20". The row is updated if it
            // exists and inserted otherwise.
            string sPPSPosIDs = DataMethods.gsGetDBValuePQ(oclientInfo, "PrefValue", "tsUserPreferences",
                                            "UserName=@UserName AND Preference='TempCreatedPPSPosForExternal'", clsParams, "", wfEnumDataSources.wfDataSourceClient);
            if (!string.IsNullOrEmpty(sPPSPosIDs))
                sPPSPosIDs += ";";

            sPPSPosIDs += oPPSOrderPos.oMember.get_sProp("PPSOrderPosID", "");

            if (DataMethods.gbDBExistsPQ(oclientInfo, "PrefValue", "tsUserPreferences",
                                            "UserName=@UserName AND Preference='TempCreatedPPSPosForExternal'", clsParams, wfEnumDataSources.wfDataSourceClient))
                DataMethods2.glDBUpdatePQ(oclientInfo, "tsUserPreferences", "PrefValue=" + DataTools.gsStr2Sql(sPPSPosIDs),
                    "Preference='TempCreatedPPSPosForExternal' AND UserName=@UserName", clsParams);
            else
                DataMethods2.glDBExecute(oclientInfo, "INSERT INTO tsUserPreferences(UserName,Preference,PrefValue)VALUES("
                    + DataTools.gsStr2Sql(oclientInfo.oClientProperties.sCurrentUser)
                    + ","
                    + DataTools.gsStr2Sql("TempCreatedPPSPosForExternal") + "," + DataTools.gsStr2Sql(sPPSPosIDs) + ")");




            //EVENT Liefertermin geändert
            if (dtDeliveryDateOld != DataTypeFunctions.dtNull && dtOperationDate != dtDeliveryDateOld)
            {
                // The workflow event 1000 fires only for a reused position whose delivery date
                // changed. It carries the order, supplier, production order and both dates, with
                // the time part removed.
                DynamicObject oEventInfo2 = new DynamicObject();
                oEventInfo2.set_Prop("PurchaseOrderID", lPurchaseOrderID);
                oEventInfo2.set_Prop("DeliveryDateOld", dtDeliveryDateOld.Date);
                oEventInfo2.set_Prop("DeliveryDateNew", dtOperationDate.Date);
                oEventInfo2.set_Prop("PPSOrderID", oPPSOrder.lPPSOrderID);
                oEventInfo2.set_Prop("SupplierID", oOrder.oMember.get_lProp("SupplierID", 0));

                dorrador.Sys.Workflow.WorkflowEvents.gbRaiseWorkflowEvent(oclientInfo, 
                    1000, oEventInfo2);
            }
            //EVENT

            return true;
            }
            catch (Exception ex)
            {
                // Unexpected exceptions are reported with the translated prefix and the exception
                // message, then the method returns false.
                oclientInfo.oErrors.bAdd(Dictionary.gsTranslate(oclientInfo, "Unbekannter Fehler bei der Erstellung des Fremdferigungsauftrags:") + ex.Message);
                return false;
            }
        }

    }

}
