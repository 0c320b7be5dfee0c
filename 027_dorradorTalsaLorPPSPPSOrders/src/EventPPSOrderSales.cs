/*
 * Keeps production orders and production planning proposals in step with sales documents. OnBefore
 * runs before a save or delete. On save it marks new documents in the session cache and caches
 * each position's stored quantity. On delete it removes linked orders and proposals, and it
 * cancels when one is already in progress. OnAfter runs after a save: it copies orders from
 * referenced positions for a new document, then deletes stale rows through mbCleanPPSVariants and
 * creates or updates rows through mbSetPPSValues. Session cache entries written in OnBefore are
 * read and cleared later by OnAfter and mbSetPPSValues, so OnBefore must run first.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.TalsaLor.Stock.StockMain;
using dorrador.TalsaLor.Stock.StockVariants;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Subscriber for the sales document and sales position publishers. It has no fields, so all
    /// state passes through the ClientInfo session cache, the database and the properties of the
    /// sales objects.
    /// </summary>
    public class EventPPSOrderSales : ISysEvents2
    {
        /// <summary>
        /// Treats oParam as the saved SalesOrder. Helper failures end the method with sMsg set, and
        /// in the create/update loop also with bError true. An exception is only logged, so bError
        /// and sMsg stay as they were.
        /// </summary>
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            try
            {
                // Both guards return silently, so without the PPS edition, or with PPS orders
                // switched off, no sales event changes production data.
                if (!Editions.gbCheckDBEditions(oClientInfo, "PPS")) return;
                if (!PPSOrderFunctions.gbGetUsePPSOrders(oClientInfo)) return;

                // An oParam that is not a SalesOrder throws here and ends in the catch block
                // below, which only logs it.
                SalesOrder oSalesOrder = (SalesOrder)oParam;

                // A flag set on the order object lets a caller save the document without any PPS
                // work at all.
                if (oSalesOrder.oMember.get_bProp("TempSkipCreatePPSOrder", false)) return;

                #region Produktionsaufträge erzeugen bei Angeboten
                int lPPSOrderID;
                Recordset rstPPSOrders;

                // StateOutput of the document's order type; only the value 1 turns on production
                // order creation for the type, whether or not it is an offer. An unknown type
                // reads as the default 0.
                int lPPSCreateOrderFromSalesOrder = DataMethods.glGetDBValue(oClientInfo, "StateOutput", "tdSalesOrderTypes", "OrderType=" + oSalesOrder.oMember.get_lProp("OrderType", 0), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                bool bIsOffer = DataMethods.gbGetDBValue(oClientInfo, "IsOffer", "tdSalesOrderTypes", "OrderType=" + oSalesOrder.oMember.get_lProp("OrderType", 0), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                // This return leaves the whole handler, so the create/update part further down
                // never runs either. Example: IsOffer false with StateOutput 0 returns here.
                // IsOffer true with StateOutput 0 continues, but the copy block stops at its own
                // StateOutput check.
                if (!bIsOffer && lPPSCreateOrderFromSalesOrder != 1) return;

                // The -1 entry is written by OnBefore on Save when the document had no OrderID
                // yet, so this block runs for the first save of a new document. Clearing the entry
                // first keeps later saves in the same session from repeating the copy.
                if (oClientInfo.oSessionCache.glGetValue("PPS", "SalesEvent", "PPSCheckForCreatePPSOrderFromOffer", 0) == -1)
                {
                    oClientInfo.oSessionCache.gbClearValue("PPS", "SalesEvent", "PPSCheckForCreatePPSOrderFromOffer");

                    oSalesOrder.oMember.set_Prop("PPSCheckForCreatePPSOrderFromOffer", 0);

                    if (lPPSCreateOrderFromSalesOrder != 1) return; // wenn nicht alle Angebote Produktionsaufträge erzeugen

                    decimal lQuantity;
                    string sBaseUnit = "";

                    foreach (SalesOrderPos oSalesOrderPos in oSalesOrder.Positions)
                    {
                        lPPSOrderID = 0;

                        // Positions already tied to a production order through ProductionOrderID
                        // are left out, here and in mbSetPPSValues.
                        if (oSalesOrderPos.oMember.get_lProp("ProductionOrderID", 0) == 0)
                        {
                            // Only positions whose PPSOrderCreated is already -1 on the object are
                            // copied; after a successful copy the flag is also written to the
                            // database.
                            if (oSalesOrderPos.oMember.get_lProp("PPSOrderCreated", 0) == -1)
                            {
                                if (DataMethods.gbDBExists(oClientInfo, "*", "tdProductTypes", "IsResourceList<>0 AND ProductTypeID=" + oSalesOrderPos.oMember.get_lProp("ProductType", 0), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                                {
                                    // Looks up production orders of the position named by
                                    // ReferencePosID, not of this position's own ID. Only the
                                    // first row of the recordset is copied, since nothing moves to
                                    // the next row.
                                    rstPPSOrders = DataMethods.grsGetDBRecordset(oClientInfo, "PPSOrderID", "tdPPSOrders", "SalesOrderPosID=" + oSalesOrderPos.oMember.get_lProp("ReferencePosID", 0), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                    if (!rstPPSOrders.EOF)
                                    {
                                        DynamicObject oAdditionalQueryParams;

                                        lQuantity = oSalesOrderPos.oMember.get_cProp("BaseQuantity", 0);
                                        sBaseUnit = oSalesOrderPos.oMember.get_sProp("BaseUnit", "");

                                        oAdditionalQueryParams = new DynamicObject();
                                        // Wait days come from the global PPS property here, not
                                        // from a configuration template as in mbSetPPSValues.
                                        // Example: delivery on day 20 with 3 wait days gives
                                        // NextEnddate day 17.
                                        int lWaitDaysScheduling = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "WaitDaysScheduling", "0");
                                        oAdditionalQueryParams.set_Prop("SalesOrderPosID", oSalesOrderPos.oMember.get_lProp("OrderPosID", 0));

                                        // A null delivery date becomes an empty NextEnddate rather
                                        // than a shifted null date.
                                        if (oSalesOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue) == DataTypeFunctions.dtNull)
                                            oAdditionalQueryParams.set_Prop("NextEnddate", "");
                                        else
                                            oAdditionalQueryParams.set_Prop("NextEnddate", oSalesOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue).AddDays(-1 * lWaitDaysScheduling));
                                        oAdditionalQueryParams.set_Prop("ProjectID", oSalesOrder.oMember.get_lProp("ProjectID", 0));

                                        // Copies the referenced production order with the
                                        // position's base quantity and unit. A result of 0 means
                                        // failure, with the reason left in oClientInfo.oErrors.
                                        lPPSOrderID = PPSOrderFunctions.glCreatePPSOrderFromPPSOrder(oClientInfo, rstPPSOrders.get_Item("PPSOrderID").lValue, lQuantity, sBaseUnit, 0, oAdditionalQueryParams, true);
                                        if (lPPSOrderID == 0)
                                        {
                                            // Only sMsg is set on this path; bError stays as it
                                            // was, unlike the failures in the create/update loop
                                            // below.
                                            sMsg = oClientInfo.oErrors.sErrText();
                                            return;
                                        }
                                        // The flag is written both to tdSalesOrderPos and to the
                                        // in-memory position, so the marking loop and
                                        // mbCleanPPSVariants see the same state later in this run.
                                        DataMethods2.glDBUpdate(oClientInfo, "tdSalesOrderPos", "PPSOrderCreated=-1", "OrderPosID=" + oSalesOrderPos.oMember.get_lProp("OrderPosID", 0));
                                        oSalesOrderPos.oMember.set_Prop("PPSOrderCreated", -1);
                                    }

                                }
                            }
                        }
                    }
                }

                #endregion

                if (sParams == "0") return; // Wenn Sales spezifische Einstellungen ausgeschaltet sind, muss hier Schluss sein

                // A document completed by either completion flag gets no creation, update or
                // deletion of production data.
                if (!oSalesOrder.oMember.get_bProp("OrderCompleted", false) &&
                    !oSalesOrder.oMember.get_bProp("OrderCompleted1", false))
                {
                    // Positionen markieren, zu denen bereits ein Produktionsauftrag existiert
                    foreach (SalesOrderPos oSalesOrderPos in oSalesOrder.Positions)
                    {
                        // Sets PPSOrderCreated for resource-list positions whose flag is unset
                        // although a production order exists for their OrderPosID.
                        // mbCleanPPSVariants then treats them as created and deletes outdated
                        // rows.
                        if (oSalesOrderPos.oMember.get_lProp("ProductionOrderID", 0) == 0 &&
                            oSalesOrderPos.oMember.get_bProp("IsResourceList", false) &&
                            !oSalesOrderPos.oMember.get_bProp("PPSOrderCreated", false))
                        {
                            // Returns 0 when no row exists; the first matching ID is enough to
                            // decide.
                            lPPSOrderID = DataMethods.glGetDBValue(oClientInfo, "PPSOrderID", "tdPPSOrders", "SalesOrderPosID=" + oSalesOrderPos.oMember.get_lProp("OrderPosID", 0), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                            if (lPPSOrderID != 0)
                            {
                                DataMethods2.glDBUpdate(oClientInfo, "tdSalesOrderPos", "PPSOrderCreated=-1", "OrderPosID=" + oSalesOrderPos.oMember.get_lProp("OrderPosID", 0));
                                oSalesOrderPos.oMember.set_Prop("PPSOrderCreated", -1);
                            }
                        }
                    }

                    // Lösche/erzeuge PPSOrders, PPSProposals anhand der Verkaufsbelegdaten

                    bool bManualOrderStateLock = DataMethods.gbGetDBValue(oClientInfo, "ProductPlanningLock", "tdSalesOrderStates", "StateID =" + oSalesOrder.oMember.get_lProp("ManualOrderState", 0), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // ProductPlanningLock of the manual order state freezes production data for
                    // the whole document. A state ID without a row reads as false, so the loop
                    // runs.
                    if (!bManualOrderStateLock)
                    {
                        foreach (SalesOrderPos oPos in oSalesOrder.Positions)
                        {
                            // Positions completed by either flag keep their production orders and
                            // proposals unchanged.
                            if (oPos.oMember.get_bProp("PosCompleted", false) || oPos.oMember.get_bProp("PosCompleted1", false))
                                continue;

                            // Reads the main position of this line through a parameterised query;
                            // its state columns decide whether the line still needs planning.
                            Recordset rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "State1,State2,Completed1", "tdSalesOrderMainPos",
                                "MainPositionID=@MainPosID", new QueryParams("MainPosID", oPos.oMember.get_lProp("MainPosID", 0)), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            // Skips the position in three cases: its main position row is missing,
                            // Completed1 is set, or State1 is not above State2. Example: State1 5
                            // and State2 5 skip the position; State1 5 and State2 3 continue.
                            if (rs.EOF || rs.get_Item("Completed1").bValue ||
                                    rs.get_Item("State1").cValue <= rs.get_Item("State2").cValue)
                            {
                                continue;
                            }

                            // CombinationsMark 1 marks a position built from combinations. All its
                            // production rows are deleted first (bAll true), then rebuilt per
                            // combination.
                            if (oPos.oMember.get_lProp("CombinationsMark", 0) == 1)
                            {
                                if (mbCleanPPSVariants(oClientInfo, oPos, true))
                                {
                                    // mSetCombinations reports failure only through bError and
                                    // sMsg. This loop does not check them and goes on with the
                                    // next position.
                                    mSetCombinations(oClientInfo, oSalesOrder, oPos, oPos.Combinations, ref bError, ref sMsg, bIsOffer);
                                }
                                else
                                {
                                    sMsg = oClientInfo.oErrors.sErrText();
                                    bError = true;
                                    return;
                                }
                            }
                            else
                            {
                                // Without variants, a single order or proposal is kept for the
                                // position itself, matched with VariantID 0.
                                if (oPos.Variants.Count() == 0)
                                {
                                    if (!mbSetPPSValues(oClientInfo, oSalesOrder, bIsOffer, oPos, null, null, null))
                                    {
                                        bError = true;
                                        sMsg = oClientInfo.oErrors.sErrText();
                                        return;
                                    }
                                }
                                else
                                {
                                    // With variants, rows of variants no longer on the position
                                    // are deleted first. Then each current variant gets its own
                                    // row through mbSetPPSValues.
                                    if (mbCleanPPSVariants(oClientInfo, oPos, false))
                                    {
                                        foreach (SalesOrderPosVar oVar in oPos.Variants)
                                        {
                                            if (!mbSetPPSValues(oClientInfo, oSalesOrder, bIsOffer, oPos, oVar, null, null))
                                            {
                                                bError = true;
                                                sMsg = oClientInfo.oErrors.sErrText();
                                                return;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        sMsg = oClientInfo.oErrors.sErrText();
                                        bError = true;
                                        return;
                                    }
                                }
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the event caller sees no error flag for
                // it.
                oClientInfo.LogSysEvent("Error in wfPPSOrders.EventPPSOrderSales.OnAfter:" + ex.Message);
            }
        }

        /// <summary>
        /// Walks a combination collection depth first. A nested combination (CombinationsMark 1)
        /// recurses into its own collection. A resource-list combination gets one PPS call without
        /// a variant, or one call per variant. A failure sets bError and sMsg and leaves only the
        /// current level, so an outer level keeps looping over its remaining entries.
        /// </summary>
        private void mSetCombinations(ClientInfo oClientInfo, SalesOrder oOrder, SalesOrderPos oOrderPos, 
            Collection colComb, ref bool bError, ref string sMsg, bool bIsOffer)
        {
            foreach (SalesOrderPosComb oComb in colComb)
            {
                QueryParams qp = new QueryParams();
                // The parameter feeds the resource-list check below. A combination that is neither
                // nested nor of a resource-list type is skipped.
                qp.AddParam("ProductType", oComb.oMember.get_lProp("ProductType", 0));

                if (oComb.oMember.get_lProp("CombinationsMark", 0) == 1)
                    mSetCombinations(oClientInfo, oOrder, oOrderPos, oComb.Combinations, ref bError, ref sMsg, bIsOffer);
                else if (DataMethods.gbDBExistsPQ(oClientInfo, "*", "tdProductTypes", "IsResourceList<>0 AND ProductTypeID=@ProductType", qp, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    if (oComb.Variants.Count() == 0)
                    {
                        // Passes the combination but no position variant, so mbSetPPSValues takes
                        // product, unit and quantity from the combination.
                        if (!mbSetPPSValues(oClientInfo, oOrder, bIsOffer, oOrderPos, null, oComb, null))
                        {
                            bError = true;
                            sMsg = oClientInfo.oErrors.sErrText();
                            return;
                        }
                    }
                    else
                    {
                        foreach (SalesOrderPosCombVar oVariant in oComb.Variants)
                        {
                            if (!mbSetPPSValues(oClientInfo, oOrder, bIsOffer, oOrderPos, null, oComb, oVariant))
                            {
                                bError = true;
                                sMsg = oClientInfo.oErrors.sErrText();
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes production orders and proposals linked to the position before it is rebuilt.
        /// With bAll false, only rows of variants no longer on the position are removed; with bAll
        /// true, every linked row goes. Returns true without action when neither creation flag is
        /// set or the product type is not a resource list. Returns false, with the reason in
        /// oClientInfo.oErrors, when a row cannot be loaded, is already in progress or cannot be
        /// deleted.
        /// </summary>
        private bool mbCleanPPSVariants(ClientInfo oClientInfo, SalesOrderPos oOrderPos, bool bAll)
        {
            int lMainVariantID;
            int lProductID = oOrderPos.oMember.get_lProp("ProductID", 0);
            int lProductType = oOrderPos.oMember.get_lProp("ProductType", 0);
            string sWhere;
            string sVariantIDS;
            Recordset rst;

            // Either flag means the position may have rows to delete. mbSetPPSValues and OnAfter
            // set them.
            bool bCreated = oOrderPos.oMember.get_bProp("PPSOrderCreated", false) ||
                oOrderPos.oMember.get_bProp("PPSProposalCreated", false);

            if (bCreated)
            {
                if (DataMethods.gbDBExistsPQ(oClientInfo, "1", "tdProductTypes", 
                    "IsResourceList<>0 AND ProductTypeID=@ProductType", 
                    new QueryParams("ProductType", lProductType), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    sWhere = "SalesOrderPosID=@OrderPosID";

                    if (!bAll)
                    {
                        // Starts as null so that a position without variants adds no variant
                        // filter; C# concatenation treats the null as empty. Example: variants
                        // mapping to main variants 5 and 7 build ",5,7"; Substring(1) gives "5,7"
                        // and the filter becomes VariantID NOT IN (5,7).
                        sVariantIDS = null;
                        foreach (SalesOrderPosVar oVariant in oOrderPos.Variants)
                        {
                            // Rows are stored under the main variant ID, as mbSetPPSValues does,
                            // so current variants are mapped the same way before comparing.
                            lMainVariantID = StockVariant.glGetMainVariantID(oClientInfo, lProductID, 
                                oVariant.oMember.get_lProp("VariantID", 0));
                            sVariantIDS += "," + lMainVariantID;
                        }

                        if (sVariantIDS != null)
                            sWhere += " AND VariantID NOT IN (" + sVariantIDS.Substring(1) + ")";
                    }
                    if (oOrderPos.oMember.get_bProp("PPSOrderCreated", false))
                    {
                        rst = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PPSOrderID", "tdPPSOrders", sWhere,
                            new QueryParams("OrderPosID", oOrderPos.oMember.get_lProp("OrderPosID", 0))
                            , "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        // Each linked order is loaded and checked just before its own deletion. A
                        // blocked order stops the loop, and orders deleted earlier in the loop
                        // stay deleted within this method.
                        while (!rst.EOF)
                        {
                            int lPPSOrderID = rst.get_Fields("PPSOrderID").lValue;
                            PPSOrder oPPSOrder = new PPSOrder();
                            if (!oPPSOrder.bLoad(oClientInfo, lPPSOrderID, true, true))
                            {
                                return false;
                            }

                            // A non-zero State2 counts as further processing and blocks the change
                            // with a translated message.
                            if (oPPSOrder.oStates.get_cProp("State2", 0) != 0)
                            {
                                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo,
                                "Die Verkaufsbelegposition kann nicht geändert werden, da sie mit einem bereits weiterverarbeiteten Produktionsauftrag verknüpft ist"));

                                return false;
                            }
                            // A failed delete returns false; the error text is expected in
                            // oClientInfo.oErrors, from which OnAfter fills sMsg.
                            if (!PPSOrderFunctions.gbDeletePPSOrder(oClientInfo, lPPSOrderID, true))
                            {
                                return false;
                            }

                            rst.MoveNext();
                        }

                    }
                    if (oOrderPos.oMember.get_bProp("PPSProposalCreated", false))
                    {
                        rst = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PPSProposalID", "tdPPSProposals", sWhere,
                            new QueryParams("OrderPosID", oOrderPos.oMember.get_lProp("OrderPosID", 0))
                            , "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        while (!rst.EOF)
                        {
                            int lPPSProposalID = rst.get_Fields("PPSProposalID").lValue;
                            PPSProposal oPPSProposal = new PPSProposal();
                            if (!oPPSProposal.bLoad(oClientInfo, lPPSProposalID))
                            {
                                return false;
                            }

                            // A proposal with any quantity already turned into production orders
                            // or purchase orders may not be deleted; each case has its own
                            // message.
                            if (oPPSProposal.oMember.get_cProp("QuantityPPSOrder", 0) != 0)
                            {
                                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo,
                                "Die Verkaufsbelegposition kann nicht geändert werden, da zu dem zugeordneten Fertigungsdispoeintrag schon Produktionsaufträge erzeugt wurden."));

                                return false;
                            }
                            if (oPPSProposal.oMember.get_cProp("QuantityPurchaseOrder", 0) != 0)
                            {
                                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo,
                                "Die Verkaufsbelegposition kann nicht geändert werden, da zu dem zugeordneten Fertigungsdispoeintrag schon Bestellungen erzeugt wurden."));

                                return false;
                            }
                            if (!PPSProposalFunctions.gbDeletePPSProposal(oClientInfo, lPPSProposalID))
                            {
                                return false;
                            }

                            rst.MoveNext();
                        }

                    }

                }
            }

            return true;
        }

        /// <summary>
        /// The SalesOrder publisher breaks out of the switch and reaches the Save/Delete part
        /// below. SalesOrderPos handles its own Delete inside the switch and returns; any other
        /// publisher returns at once. Setting bCancel true with sMsg stops the operation. The check
        /// helpers delete linked rows as they go, so passing a check also removes the rows.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            if (!Editions.gbCheckDBEditions(oClientInfo, "PPS")) return;
            if (!PPSOrderFunctions.gbGetUsePPSOrders(oClientInfo)) return;

            switch (sPublisher)
            {
                case "SalesOrder":
                    break;
                case "SalesOrderPos":
                    // For position events, oParam is a DynamicObject that carries the position
                    // under SalesOrderPos, not the position itself.
                    DynamicObject oParams = (DynamicObject)oParam;
                    if (sEventName == "Delete")
                    {
                        // sParams "0" turns the delete cascade off, so the position goes without
                        // any change to production data.
                        if (sParams != "0")
                        {
                            SalesOrderPos oSalesOrderPos = (SalesOrderPos)oParams.get_vntProp("SalesOrderPos", null);
                            // Production orders are handled before proposals; a failing order
                            // check returns before any proposal is touched.
                            sMsg = sCheckDeletePO(oClientInfo, oSalesOrderPos);
                            if (sMsg.bIsNotNullOrEmpty())
                            {
                                bCancel = true;
                                return;
                            }
                            else
                                bCancel = false;
                            sMsg = sCheckDeleteProposal(oClientInfo, oSalesOrderPos);
                            if (sMsg.bIsNotNullOrEmpty())
                            {
                                bCancel = true;
                                return;
                            }
                            else
                                bCancel = false;
                            return;
                        }
                    }
                    return;
                default:
                    return;
            }

            // Reached only for the SalesOrder publisher.
            SalesOrder oOrder = (SalesOrder)oParam;

            if (sEventName == "Save") // Merker für neue Belege und bisherige Positionsmengen setzen
            {
                // An OrderID of 0 means a new document. The -1 entry tells OnAfter to run its copy
                // from referenced positions once.
                if (oOrder.oMember.get_lProp("OrderID", 0) == 0)
                    oClientInfo.oSessionCache.gbSetValue("PPS", "SalesEvent", "PPSCheckForCreatePPSOrderFromOffer", -1);

                // With sParams true, each position's quantity as stored before this save is cached
                // under its OrderPosID. mbSetPPSValues compares against this value. Deleted
                // positions and positions without a product are skipped.
                if (DataTypeFunctions.gbCBool(sParams))
                {
                    decimal lPosQuantity;
                    foreach (SalesOrderPos oPos in oOrder.Positions)
                    {
                        if (!oPos.oMember.get_bProp("PosDeleted", false) && oPos.oMember.get_lProp("ProductID", 0) > 0)
                        {
                            // Reads from tdSalesOrderPos, so a position not yet stored gives the
                            // default 0.
                            lPosQuantity = DataMethods.gcGetDBValue(oClientInfo, "Quantity",
                                "tdSalesOrderPos", "OrderPosID=" + oPos.oMember.get_lProp("OrderPosID", 0), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            oClientInfo.oSessionCache.gbSetValue("PPS", "SalesEvent_PosQuantity", oPos.oMember.get_sProp("OrderPosID", ""), lPosQuantity);
                        }
                    }
                }
            }
            else if (sEventName == "Delete") // alle zugeordneten Produktionsaufträge bzw. Fertigungsdispoeinträge löschen/abändern
            {
                // sParams "0" lets the document be deleted without the cascade.
                if (sParams == "0") return;

                // Positions are processed in order, so rows of earlier positions are already
                // deleted when a later position cancels.
                foreach (SalesOrderPos oSalesOrderPos in oOrder.Positions)
                {
                    sMsg = sCheckDeletePO(oClientInfo, oSalesOrderPos);
                    if (sMsg.bIsNotNullOrEmpty())
                    {
                        bCancel = true;
                        return;
                    }
                    else
                        bCancel = false;
                    sMsg = sCheckDeleteProposal(oClientInfo, oSalesOrderPos);
                    if (sMsg.bIsNotNullOrEmpty())
                    {
                        bCancel = true;
                        return;
                    }
                    else
                        bCancel = false;
                }
            }
        }

        /// <summary>
        /// Info events are accepted and ignored.
        /// </summary>
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }

        /// <summary>
        /// Deletes every production order linked to the position by SalesOrderPosID. Returns an
        /// empty string on success or when none exist. It stops at the first order that fails to
        /// load, has a non-zero State2 or fails to delete, and returns the error text or a
        /// translated message. Callers treat any non-empty result as cancel.
        /// </summary>
        private string sCheckDeletePO(ClientInfo oClientInfo, SalesOrderPos oSalesOrderPos)
        {
            PPSOrder oPPSOrder;
            Recordset rstPPSOrders = DataMethods.grsGetDBRecordset(oClientInfo, "PPSOrderID", "tdPPSOrders", "SalesOrderPosID=" + oSalesOrderPos.oMember.get_lProp("OrderPosID", 0),
                                   "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!rstPPSOrders.EOF)
            {
                while (!rstPPSOrders.EOF)
                {
                    oPPSOrder = new PPSOrder();
                    if (!oPPSOrder.bLoad(oClientInfo, rstPPSOrders.get_Fields("PPSOrderID").lValue, true, true))
                        return oClientInfo.oErrors.sErrText();
                    // A non-zero State2 counts as further processed; this order and any after it
                    // are kept.
                    if (oPPSOrder.oStates.get_cProp("State2", 0) != 0)
                    {
                        return Dictionary.gsTranslate(oClientInfo,
                        "Die Verkaufsbelegposition kann nicht gelöscht werden, da sie mit einem bereits weiterverarbeiteten Produktionsauftrag verknüpft ist");
                    }
                    if (!PPSOrderFunctions.gbDeletePPSOrder(oClientInfo, rstPPSOrders.get_Fields("PPSOrderID").lValue, true))
                        return oClientInfo.oErrors.sErrText();

                    rstPPSOrders.MoveNext();
                }
            }
            else
                return "";

            return "";
        }

        /// <summary>
        /// Follows the pattern of sCheckDeletePO for production planning proposals. Each proposal
        /// is deleted unless it already carries production order or purchase order quantities,
        /// which returns a translated refusal instead.
        /// </summary>
        private string sCheckDeleteProposal(ClientInfo oClientInfo, SalesOrderPos oSalesOrderPos)
        {
            PPSProposal oPPSProposal;
            Recordset rstPPSProposals = DataMethods.grsGetDBRecordset(oClientInfo, "PPSProposalID", "tdPPSProposals", "SalesOrderPosID=" + oSalesOrderPos.oMember.get_lProp("OrderPosID", 0),
                                    "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!rstPPSProposals.EOF)
            {
                while (!rstPPSProposals.EOF)
                {
                    oPPSProposal = new PPSProposal();
                    if (!oPPSProposal.bLoad(oClientInfo, rstPPSProposals.get_Fields("PPSProposalID").lValue))
                        return oClientInfo.oErrors.sErrText();
                    if (oPPSProposal.oMember.get_cProp("QuantityPPSOrder", 0) != 0)
                    {
                        return Dictionary.gsTranslate(oClientInfo,
                        "Die Verkaufsbelegposition kann nicht gelöscht werden, da zu dem zugeordneten Fertigungsdispoeintrag schon Produktionsaufträge erzeugt wurden.");
                    }
                    if (oPPSProposal.oMember.get_cProp("QuantityPurchaseOrder", 0) != 0)
                    {
                        return Dictionary.gsTranslate(oClientInfo,
                        "Die Verkaufsbelegposition kann nicht gelöscht werden, da zu dem zugeordneten Fertigungsdispoeintrag schon Bestellungen erzeugt wurden.");
                    }
                    if (!PPSProposalFunctions.gbDeletePPSProposal(oClientInfo, rstPPSProposals.get_Fields("PPSProposalID").lValue))
                        return oClientInfo.oErrors.sErrText();

                    rstPPSProposals.MoveNext();
                }
            }
            else
                return "";
            return "";
        }

        /// <summary>
        /// Creates or updates the order or proposal for one planning unit, chosen by which
        /// arguments are set. The unit is a position (all three null), a position variant
        /// (oVariant), a combination (oComb) or a combination variant (oComb and oCombVariant). It
        /// resolves product, main variant, component and configuration, picks the mode from
        /// PPSOrderSalesCreateDirect and from what already exists, then reduces the quantity by
        /// stock. Returns false with the reason in oClientInfo.oErrors, or true early when stock
        /// covers the quantity.
        /// </summary>
        private bool mbSetPPSValues(ClientInfo oClientInfo, SalesOrder oOrder, bool bIsOffer, SalesOrderPos oOrderPos, SalesOrderPosVar oVariant, SalesOrderPosComb oComb, SalesOrderPosCombVar oCombVariant)
        {
            Recordset rstPPSOrders;
            PPSOrder oPPSOrder;
            int lPPSOrderID = 0;
            PPSProposal oPPSProposal;
            int lPPSProposalID = 0;
            int lSalesOrderPosCombID = 0;
            int lComponentID;
            int lOrderConfigID;
            // One parameter set serves every query below. Names are added as their values become
            // known, so each query must come after the parameters it uses.
            QueryParams oQueryParams = new QueryParams();
            int lProductID;
            int lProductType;
            string sBaseUnit;
            int lVariantID = 0;
            int lPPSCreateOrders;
            oQueryParams.AddParam("MainPosID", oOrderPos.oMember.get_lProp("MainPosID", 0));
            oQueryParams.AddParam("SalesOrderPosID", oOrderPos.oMember.get_lProp("OrderPosID", 0));

            // A combination takes precedence: its product, type and unit are used even when
            // oVariant is also passed. lSalesOrderPosCombID stays 0 for plain positions, and the
            // lookups below match on that 0.
            if (oComb != null)
            {
                lSalesOrderPosCombID = oComb.oMember.get_lProp("OrderPosCombID", 0);
                lProductType = oComb.oMember.get_lProp("ProductType", 0);
                lProductID = oComb.oMember.get_lProp("ProductID", 0);
                sBaseUnit = oComb.oMember.get_sProp("BaseUnit", "");
                if (oCombVariant != null)
                {
                    lVariantID = oCombVariant.oMember.get_lProp("VariantID", 0);
                }
            }
            else
            {
                lProductType = oOrderPos.oMember.get_lProp("ProductType", 0);
                lProductID = oOrderPos.oMember.get_lProp("ProductID", 0);
                sBaseUnit = oOrderPos.oMember.get_sProp("BaseUnit", "");
                if (oVariant != null)
                {
                    lVariantID = oVariant.oMember.get_lProp("VariantID", 0);
                }
            }
            // Stored rows use the main variant, so different variants that share one main variant
            // map to the same production row.
            if (lVariantID > 0)
            {
                lVariantID = StockVariant.glGetMainVariantID(oClientInfo, lProductID, lVariantID); 
            }

            lComponentID = PPSOrderFunctions.glGetComponentID(oClientInfo, lProductID, lVariantID, 0);

            oQueryParams.AddParam("ProductID", lProductID);
            // When ProposeAsProduct is true, the mode is forced to 0 below, so nothing new is
            // created and only existing rows are updated.
            bool bPurchaseProduct = DataMethods.gbGetDBValuePQ(oClientInfo, "ProposeAsProduct",
                "tdProducts", "ProductID=@ProductID", oQueryParams, false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            oQueryParams.AddParam("VariantID", lVariantID);
            oQueryParams.AddParam("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
            oQueryParams.AddParam("ProductType", lProductType);
            oQueryParams.AddParam("SalesOrderPosCombID", lSalesOrderPosCombID);

            DynamicObject oParamsObject = new DynamicObject();
            oParamsObject.set_Prop("SalesOrderPos", oOrderPos);
            oParamsObject.set_Prop("SalesOrderPosID", oOrderPos.oMember.get_lProp("OrderPosID", 0));
            oParamsObject.set_Prop("ProductID", lProductID);
            oParamsObject.set_Prop("VariantID", lVariantID);
            oParamsObject.set_Prop("ComponentID", lComponentID);
            oParamsObject.set_Prop("PurchaseProduct", bPurchaseProduct);

            // Lets other subscribers replace ComponentID and PurchaseProduct through the shared
            // object before the configuration is looked up.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "EventPPSOrderSales", "GetComponentID", "", oParamsObject);
            lComponentID = oParamsObject.get_lProp("ComponentID", 0);
            bPurchaseProduct = oParamsObject.get_bProp("PurchaseProduct", false);

            oQueryParams.AddParam("ComponentID", lComponentID);
            // The configuration comes from the component's template and falls back to the
            // division's template when that is 0. It selects which PPS properties apply below.
            lOrderConfigID = DataMethods.glGetDBValuePQ(oClientInfo, "PPSConfigTemplateID", "tdComponents",
                            "ComponentID=@ComponentID", oQueryParams, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lOrderConfigID == 0)
                lOrderConfigID = DataMethods.glGetDBValuePQ(oClientInfo, "PPSOrderConfigTemplateID", "tdDivisions", "DivisionID=@DivisionNr", oQueryParams, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Mode values as used below: 1 creates a proposal, -1 creates a production order, and
            // -2 creates one and sets it to state 2. Any other value creates nothing.
            lPPSCreateOrders = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSOrderSalesCreateDirect", 0, lOrderConfigID);
            if (bPurchaseProduct)
            {
                lPPSCreateOrders = 0;
            }

            #region Produktionsaufträge und Dispoeinträge erzeugen

            // Positions already tied to an order through ProductionOrderID, and products whose
            // type is not a resource list, get nothing here; the method then returns true.
            if (oOrderPos.oMember.get_lProp("ProductionOrderID", 0) == 0 && DataMethods.gbDBExistsPQ(oClientInfo, "*", "tdProductTypes", "IsResourceList<>0 AND ProductTypeID=@ProductType", oQueryParams, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
            {
                #region PPSOrder
                // Matches on position, combination (0 for none) and main variant; only the first
                // row is read and its order is loaded.
                rstPPSOrders = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PPSOrderID", "tdPPSOrders",
                    "SalesOrderPosID=@SalesOrderPosID AND SalesOrderPosCombID=@SalesOrderPosCombID AND VariantID=@VariantID", oQueryParams, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!rstPPSOrders.EOF)
                {
                    oPPSOrder = new PPSOrder();
                    if (!oPPSOrder.bLoad(oClientInfo, rstPPSOrders.get_Fields("PPSOrderID").lValue, true, true))
                    {
                        return false;
                    }
                    if (lPPSOrderID == 0) lPPSOrderID = rstPPSOrders.get_Fields("PPSOrderID").lValue;
                }
                #endregion

                #region PPSProposal
                rstPPSOrders = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "PPSProposalID", "tdPPSProposals",
                  "SalesOrderPosID=@SalesOrderPosID AND SalesOrderPosCombID=@SalesOrderPosCombID AND VariantID=@VariantID", oQueryParams, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (!rstPPSOrders.EOF)
                {
                    oPPSProposal = new PPSProposal();
                    if (!oPPSProposal.bLoad(oClientInfo, rstPPSOrders.get_Fields("PPSProposalID").lValue))
                    {
                        return false;
                    }
                    if (lPPSProposalID == 0) lPPSProposalID = rstPPSOrders.get_Fields("PPSProposalID").lValue;
                }
                #endregion

                // If the mode is proposal but only an order exists, the mode switches to order, so
                // the existing order is updated instead of a proposal being added. The next rule
                // does the reverse when only a proposal exists under mode -1. Mode -2 is not
                // switched, so with only a proposal it still creates an order.
                if (lPPSCreateOrders == 1 && lPPSOrderID != 0 && lPPSProposalID == 0)
                    lPPSCreateOrders = -1;
                if (lPPSCreateOrders == -1 && lPPSOrderID == 0 && lPPSProposalID != 0)
                {
                    lPPSOrderID = 0;
                    lPPSCreateOrders = 1;
                }

                decimal lPosQuantity;
                // Quantity follows the argument roles: position variant first, then combination
                // variant, then combination (read from BaseQuantityS), then the position.
                if (oVariant != null)
                {
                    lPosQuantity = oVariant.oMember.get_cProp("BaseQuantity", 0);
                }
                else if (oCombVariant != null)
                {
                    lPosQuantity = oCombVariant.oMember.get_cProp("BaseQuantity", 0);
                }
                else if (oComb != null)
                {
                    lPosQuantity = oComb.oMember.get_cProp("BaseQuantityS", 0);
                }
                else
                {
                    lPosQuantity = oOrderPos.oMember.get_cProp("BaseQuantity", 0);
                }
                
                // Offers never get a proposal. An order may be marked for creation, but the create
                // branch returns before creating it for offers.
                bool bCreateProposal = (lPPSCreateOrders == 1 && lPPSProposalID == 0 && !bIsOffer);
                bool bCreateOrder = ((lPPSCreateOrders == -1) || (lPPSCreateOrders == -2)) &&
                                    (lPPSOrderID == 0);

                if (bCreateProposal || bCreateOrder)
                {
                    // Checked before either create path, offers included. With
                    // PPSOrderSalesCheckInactiveProducts set, a component that holds inactive or
                    // locked products fails the whole call.
                    bool bDontSaveIfInactive = 
                        PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSOrderSalesCheckInactiveProducts", 0, lOrderConfigID) != 0;

                    if (bDontSaveIfInactive)
                    {
                        if (PPSOrderFunctions.gbComponentWithInactiveProducts(oClientInfo, lComponentID))
                        {
                            string sMsg = Dictionary.gsTranslate(oClientInfo, "Die Stückliste der Position $1 enthält inaktive/gesperrte Artikel");
                            sMsg = StringFunctions.Replace(sMsg, "$1", oOrderPos.oMember.get_sProp("PosNumber", ""), false);
                            oClientInfo.oErrors.bAdd(sMsg);
                            return false;
                        }
                    }
                }

                if (bCreateProposal)
                {
                    decimal lRemainingQuantity;
                    decimal lDictStockQuantity;

                    DynamicObject oProposalAdditionalQueryParams = new DynamicObject();
                    lRemainingQuantity = lPosQuantity;
                    oProposalAdditionalQueryParams.set_Prop("SalesOrderPosID", oOrderPos.oMember.get_lProp("OrderPosID", 0));
                    oProposalAdditionalQueryParams.set_Prop("SalesOrderPosCombID", lSalesOrderPosCombID);
                    oProposalAdditionalQueryParams.set_Prop("DivisionNr", oOrder.oMember.get_lProp("DivisionNr", 0));
                    oProposalAdditionalQueryParams.set_Prop("ProposalDate", oOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue));

                    oProposalAdditionalQueryParams.set_Prop("PPSOrderConfigID", lOrderConfigID);

                    // Stock reduction, shown for quantity 10. Type 1 subtracts physical stock, so
                    // stock 4 leaves 6. Type 2 adds the quantity to available stock and clamps at
                    // 0: available -4 gives 6 and leaves 4, available -15 gives 0 and leaves 10.
                    // Any other type subtracts nothing.
                    int lDirectQuantityCreationType = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSOrderSalesCreateDirectQuantity", DataTypeFunctions.gsCStr(lOrderConfigID));
                    bool bUseProposalAvailableStockAllDivisions = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "UseProposalAvailableStockAllDivisions", DataTypeFunctions.gsCStr(lOrderConfigID)) != 0;
                    bool bUseProposalStockAllDivisions = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "UseProposalStockAllDivisions", DataTypeFunctions.gsCStr(lOrderConfigID)) != 0;
                    switch (lDirectQuantityCreationType)
                    {
                        case 1: // Order with stock quantity
                            if (bUseProposalStockAllDivisions)
                            {
                                lDictStockQuantity = StockProductInfo.gcGetProductStock(oClientInfo, lProductID, lVariantID, sBaseUnit, 0);
                            }
                            else
                            {
                                lDictStockQuantity = StockProductInfo.gcGetProductStock(oClientInfo, lProductID, lVariantID, sBaseUnit, oOrder.oMember.get_lProp("DivisionNr", 0));
                            }
                            break;
                        case 2: // Order with ammount quantity
                            if (bUseProposalAvailableStockAllDivisions)
                            {
                                // Division 0 is passed when the all-divisions property is set, the
                                // document's DivisionNr otherwise; the delivery date goes along as
                                // the date argument.
                                lDictStockQuantity = StockProductInfo.gcGetProductAvailableStock(oClientInfo, lProductID, lVariantID, sBaseUnit, -1, 0, 0, 0, oOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue));
                            }
                            else
                            {
                                lDictStockQuantity = StockProductInfo.gcGetProductAvailableStock(oClientInfo, lProductID, lVariantID, sBaseUnit, -1, 0, 0, oOrder.oMember.get_lProp("DivisionNr", 0), oOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue));
                            }
                            lDictStockQuantity = lDictStockQuantity + lRemainingQuantity;
                            if (lDictStockQuantity < 0)
                                lDictStockQuantity = 0;
                            break;
                        default:
                            lDictStockQuantity = 0;
                            break;
                    }
                    lRemainingQuantity = lRemainingQuantity - lDictStockQuantity;
                    // When stock covers the whole quantity, no proposal is created and the method
                    // reports success.
                    if (lRemainingQuantity <= 0)
                        return true;

                    // The new proposal gets only the quantity left after stock, plus link IDs,
                    // division, delivery date and configuration from
                    // oProposalAdditionalQueryParams.
                    lPPSProposalID = PPSProposalFunctions.glCreatePPSProposal(oClientInfo, lProductID, lVariantID,
                        lRemainingQuantity, sBaseUnit, oProposalAdditionalQueryParams);

                    if (lPPSProposalID == 0)
                    {
                        return false;
                    }
                    // The created flag goes to the position for plain positions and to the
                    // combination row otherwise, both in the database and in memory.
                    if (lSalesOrderPosCombID == 0)
                    {
                        DataMethods2.glDBUpdatePQ(oClientInfo, "tdSalesOrderPos",
                                "PPSProposalCreated=-1", "OrderPosID=@SalesOrderPosID", oQueryParams);
                        oOrderPos.oMember.set_Prop("PPSProposalCreated", -1);
                    }
                    else
                    {
                        DataMethods2.glDBUpdatePQ(oClientInfo, "tdSalesOrderPosCombinations",
                                "PPSCreated=-1", "OrderPosCombID=@SalesOrderPosCombID", oQueryParams);
                        oComb.oMember.set_Prop("PPSCreated", -1);
                    }
                }
                if (bCreateOrder)
                {
                    // Offers stop here without an order, after the inactive-product check above
                    // has already run.
                    if (bIsOffer) return true;

                    decimal lRemainingQuantity;
                    decimal lDictStockQuantity;
                    lRemainingQuantity = lPosQuantity;

                    #region Konfiguration (Kontext)

                    DynamicObject oParams = new DynamicObject();
                    oParams.set_Prop("SalesOrderPos", oOrderPos);
                    oParams.set_Prop("SalesOrderPosID", oOrderPos.oMember.get_lProp("OrderPosID", 0));
                    oParams.set_Prop("ProductID", lProductID);
                    oParams.set_Prop("VariantID", lVariantID);
                    oParams.set_Prop("ComponentID", lComponentID);
                    // A second hook lets subscribers replace the component just before the order
                    // is created. A changed, positive component reloads the configuration with the
                    // same fallback to the division.
                    SysEvents.gbRaiseBeforeEventObject(oClientInfo, "EventPPSOrderSales", "GetComponentID2",
                        "", oParams);
                    if (oParams.get_lProp("ComponentID", 0) != lComponentID)
                    {
                        lComponentID = oParams.get_lProp("ComponentID", 0);

                        oQueryParams.AddParam("ComponentID", lComponentID);

                        if (lComponentID > 0)
                        {
                            lOrderConfigID = DataMethods.glGetDBValuePQ(oClientInfo, "PPSConfigTemplateID", "tdComponents",
                                                           "ComponentID=@ComponentID", oQueryParams, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            if (lOrderConfigID == 0)
                                lOrderConfigID = DataMethods.glGetDBValuePQ(oClientInfo, "PPSOrderConfigTemplateID", "tdDivisions", "DivisionID=@DivisionNr", oQueryParams, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        }
                    }
                    #endregion
                    // A component of 0 or less leads to the else branch, which reports that no
                    // released version exists, naming product number and matchcode.
                    if (lComponentID > 0)
                    {
                        DynamicObject oOrderAdditionalQueryParams = new DynamicObject();

                        bool bUseDefaultScheduling = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "UseDefaultSchedulingWithSalesOrderPos", DataTypeFunctions.gsCStr(lOrderConfigID)) != 0;
                        int lWaitDaysScheduling = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "WaitDaysScheduling", DataTypeFunctions.gsCStr(lOrderConfigID));
                        int lDirectQuantityCreationType = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSOrderSalesCreateDirectQuantity", DataTypeFunctions.gsCStr(lOrderConfigID));
                        oOrderAdditionalQueryParams.set_Prop("SalesOrderPosID", oOrderPos.oMember.get_lProp("OrderPosID", 0));
                        oOrderAdditionalQueryParams.set_Prop("SalesOrderPosCombID", lSalesOrderPosCombID);
                        // With UseDefaultScheduling set, neither NextEnddate nor PlanningType is
                        // passed. Otherwise a delivery date that is null or equals the booking
                        // date gives an empty end date. Any other date is moved back by the wait
                        // days and sets PlanningType 1.
                        if (!bUseDefaultScheduling)
                        {
                            if (oOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue) == DataTypeFunctions.dtNull ||
                                (oOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue) == oOrder.oMember.get_dtProp("BookingDate", DateTime.MinValue)))
                            {
                                oOrderAdditionalQueryParams.set_Prop("NextEnddate", "");
                            }
                            else
                            {
                                oOrderAdditionalQueryParams.set_Prop("NextEnddate", oOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue).AddDays(-1 * lWaitDaysScheduling));
                                oOrderAdditionalQueryParams.set_Prop("PlanningType", 1);
                            }
                        }
                        oOrderAdditionalQueryParams.set_Prop("ProjectID", oOrder.oMember.get_lProp("ProjectID", 0));
                        switch (lDirectQuantityCreationType)
                        {
                            case 1: // Order with stock quantity
                                // For orders, the division choice comes from the general
                                // properties SalesShowStockDivisionOnly and
                                // SalesShowAvailableDivisionOnly, not from the proposal properties
                                // used above.
                                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesShowStockDivisionOnly", false, 0, 0))
                                {
                                    lDictStockQuantity = StockProductInfo.gcGetProductStock(oClientInfo, lProductID, lVariantID, sBaseUnit, oOrder.oMember.get_lProp("DivisionNr", 0));
                                }
                                else
                                {
                                    lDictStockQuantity = StockProductInfo.gcGetProductStock(oClientInfo, lProductID, lVariantID, sBaseUnit, 0);
                                }
                                break;
                            case 2: // Order with ammount quantity
                                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesShowAvailableDivisionOnly", false, 0, 0))
                                {
                                    lDictStockQuantity = StockProductInfo.gcGetProductAvailableStock(oClientInfo, lProductID, lVariantID, sBaseUnit, oOrder.oMember.get_lProp("DivisionNr", 0));
                                }
                                else
                                {
                                    lDictStockQuantity = StockProductInfo.gcGetProductAvailableStock(oClientInfo, lProductID, lVariantID, sBaseUnit, 0);
                                }
                                lDictStockQuantity = lDictStockQuantity + lRemainingQuantity;
                                if (lDictStockQuantity < 0)
                                    lDictStockQuantity = 0;
                                break;
                            default:
                                lDictStockQuantity = 0;
                                break;
                        }
                        lRemainingQuantity = lRemainingQuantity - lDictStockQuantity;
                        if (lRemainingQuantity <= 0)
                            return true;
                        // Type 1 leaves more than the position quantity when stock is negative;
                        // the cap limits the order to the position quantity. Example: quantity 10
                        // with stock -3 gives 13, capped to 10.
                        if (lRemainingQuantity > lPosQuantity)
                            lRemainingQuantity = lPosQuantity;

                        if (lVariantID != 0)
                            oOrderAdditionalQueryParams.set_Prop("VariantID", lVariantID);

                        if (lOrderConfigID > 0)
                            oOrderAdditionalQueryParams.set_Prop("PPSOrderConfigID", lOrderConfigID);

                        // With PPSOrderSalesCreateUseName1 set, a non-empty Name1 of the position
                        // becomes the order's description text.
                        bool bUseName1 = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSOrderSalesCreateUseName1", DataTypeFunctions.gsCStr(lOrderConfigID)) != 0;
                        if (bUseName1)
                        {
                            if (oOrderPos.oMember.get_sProp("Name1", "").bIsNotNullOrEmpty())
                            {
                                oOrderAdditionalQueryParams.set_Prop("DescriptionText", oOrderPos.oMember.get_sProp("Name1", ""));
                            }
                        }
                        lPPSOrderID = PPSOrderFunctions.glCreatePPSOrder(oClientInfo, lComponentID, lRemainingQuantity,
                            sBaseUnit, 0, bIsOffer, oOrderAdditionalQueryParams);
                        if (lPPSOrderID == 0)
                        {
                            return false;
                        }
                        // The configuration ID is written to the new order row after creation,
                        // also when it is 0.
                        DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrders",
                        "PPSOrderConfigID=" + lOrderConfigID, "PPSOrderID=" + lPPSOrderID);
                        // Mode -2 sets the global AutoScheduling property before moving the order
                        // to state 2 with the remaining quantity.
                        if (lPPSCreateOrders == -2)
                        {
                            PPSOrderFunctions.gbSetPPSProperty(oClientInfo, "AutoScheduling", "-1");

                            if (!PPSOrderStateFunctions.gbSetOrderState(oClientInfo, lPPSOrderID, 2, lRemainingQuantity, true))
                            {
                                return false;
                            }
                        }

                        if (lSalesOrderPosCombID == 0)
                        {
                            DataMethods2.glDBUpdatePQ(oClientInfo, "tdSalesOrderPos",
                                        "PPSOrderCreated=-1", "OrderPosID=@SalesOrderPosID", oQueryParams);
                            oOrderPos.oMember.set_Prop("PPSOrderCreated", -1);
                        }
                        else
                        {
                            DataMethods2.glDBUpdatePQ(oClientInfo, "tdSalesOrderPosCombinations",
                                        "PPSCreated=-1", "OrderPosCombID=@SalesOrderPosCombID", oQueryParams);
                            oComb.oMember.set_Prop("PPSCreated", -1);
                        }
                    }
                    else // keine freigegebene Stückliste vorhanden
                    {
                        // The $1$ and $2$ placeholders stay in the message when the product row is
                        // not found.
                        string sMsg = Dictionary.gsTranslate(oClientInfo,
                                        "Für die Stückliste $1$: $2$ gibt es keine freigegebene Version.");
                        rstPPSOrders = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ProductNumber, Matchcode", "tdProducts",
                            "ProductID=@ProductID", oQueryParams, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (!rstPPSOrders.EOF)
                        {
                            sMsg = StringFunctions.Replace(sMsg, "$1$", rstPPSOrders.get_Item("ProductNumber").sValue, true);
                            sMsg = StringFunctions.Replace(sMsg, "$2$", rstPPSOrders.get_Item("Matchcode").sValue, true);
                        }

                        oClientInfo.oErrors.bAdd(sMsg);

                        return false;
                    }
                }
                else
                {
                    // --- update
                    if (lPPSProposalID != 0)
                    {
                        // An existing proposal is updated only outside offers and only in mode 1.
                        // The quantity is reduced by stock as on creation. Full coverage returns
                        // true and leaves the proposal unchanged; otherwise variant, quantity,
                        // project and proposal date are rewritten in that order.
                        if (!bIsOffer)
                        {
                            if (lPPSCreateOrders == 1)
                            {
                                decimal lRemainingQuantity;
                                decimal lDictStockQuantity;
                                lRemainingQuantity = lPosQuantity;
                                int lDirectQuantityCreationType = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSOrderSalesCreateDirectQuantity", DataTypeFunctions.gsCStr(lOrderConfigID));
                                bool bUseProposalAvailableStockAllDivisions = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "UseProposalAvailableStockAllDivisions", DataTypeFunctions.gsCStr(lOrderConfigID)) != 0;
                                bool bUseProposalStockAllDivisions = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "UseProposalStockAllDivisions", DataTypeFunctions.gsCStr(lOrderConfigID)) != 0;
                                switch (lDirectQuantityCreationType)
                                {
                                    case 1: // Order with stock quantity
                                        if (bUseProposalStockAllDivisions)
                                        {
                                            lDictStockQuantity = StockProductInfo.gcGetProductStock(oClientInfo, lProductID, lVariantID, sBaseUnit, 0);
                                        }
                                        else
                                        {
                                            lDictStockQuantity = StockProductInfo.gcGetProductStock(oClientInfo, lProductID, lVariantID, sBaseUnit, oOrder.oMember.get_lProp("DivisionNr", 0));
                                        }
                                        break;
                                    case 2: // Order with ammount quantity
                                        if (bUseProposalAvailableStockAllDivisions)
                                        {
                                            // Unlike the create path, no delivery date is passed
                                            // to the available-stock query here.
                                            lDictStockQuantity = StockProductInfo.gcGetProductAvailableStock(oClientInfo, lProductID, lVariantID, sBaseUnit, 0);
                                        }
                                        else
                                        {
                                            lDictStockQuantity = StockProductInfo.gcGetProductAvailableStock(oClientInfo, lProductID, lVariantID, sBaseUnit, oOrder.oMember.get_lProp("DivisionNr", 0));
                                        }
                                        lDictStockQuantity = lDictStockQuantity + lRemainingQuantity;
                                        if (lDictStockQuantity < 0)
                                            lDictStockQuantity = 0;
                                        break;
                                    default:
                                        lDictStockQuantity = 0;
                                        break;
                                }
                                lRemainingQuantity = lRemainingQuantity - lDictStockQuantity;
                                if (lRemainingQuantity <= 0)
                                    return true;

                                if (!PPSProposalFunctions.gbChangePPSProposalVariantID(oClientInfo, lPPSProposalID, lVariantID))
                                {
                                    return false;
                                }
                                if (!PPSProposalFunctions.gbChangePPSProposalQuantity(oClientInfo, lPPSProposalID, lRemainingQuantity))
                                {
                                    return false;
                                }
                                if (!PPSProposalFunctions.gbChangePPSProposalProjectID(oClientInfo, lPPSProposalID, oOrder.oMember.get_lProp("ProjectID", 0)))
                                {
                                    return false;
                                }
                                QueryParams oCurrentParams = new QueryParams();
                                oCurrentParams.AddParamInt("PPSProposalID", lPPSProposalID);
                                oCurrentParams.AddParamDate("ProposalDate", oOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue));
                                string sChanges = "ProposalDate=@ProposalDate";
                                string sWhere = "PPSProposalID=@PPSProposalID";
                                DataMethods2.glDBUpdatePQ(oClientInfo, "tdPPSProposals", sChanges, sWhere, oCurrentParams);
                            }
                        }
                    }

                    // Updates an existing order: recomputes quantity, end date, description and
                    // project, and saves the order object only when end date or project changed.
                    if (lPPSOrderID != 0)
                    {
                        DateTime lOldEnddate;
                        bool bChangeEnddate = false;
                        bool bChangeProject = false;

                        oPPSOrder = new PPSOrder();
                        if (!oPPSOrder.bLoad(oClientInfo, lPPSOrderID, true, true))
                        {
                            return false;
                        }

                        decimal lRemainingQuantity;
                        decimal lDictStockQuantity;
                        lRemainingQuantity = lPosQuantity;

                        // Properties here follow the order's own PPSOrderConfigID rather than
                        // lOrderConfigID, and stock is read for the order's product and variant.
                        int lWaitDaysScheduling = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "WaitDaysScheduling", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""));
                        int lDirectQuantityCreationType = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSOrderSalesCreateDirectQuantity", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""));
                        switch (lDirectQuantityCreationType)
                        {
                            case 1: // Order with stock quantity
                                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesShowStockDivisionOnly", false, 0, 0))
                                {
                                    lDictStockQuantity = StockProductInfo.gcGetProductStock(oClientInfo, oPPSOrder.oMember.get_lProp("ProductID", 0), oPPSOrder.oMember.get_lProp("VariantID", 0), sBaseUnit, oOrder.oMember.get_lProp("DivisionNr", 0));
                                }
                                else
                                {
                                    lDictStockQuantity = StockProductInfo.gcGetProductStock(oClientInfo, oPPSOrder.oMember.get_lProp("ProductID", 0), oPPSOrder.oMember.get_lProp("VariantID", 0), sBaseUnit, 0);
                                }
                                break;
                            case 2: // Order with ammount quantity
                                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "SalesShowAvailableDivisionOnly", false, 0, 0))
                                {
                                    lDictStockQuantity = StockProductInfo.gcGetProductAvailableStock(oClientInfo, oPPSOrder.oMember.get_lProp("ProductID", 0), oPPSOrder.oMember.get_lProp("VariantID", 0), sBaseUnit, oOrder.oMember.get_lProp("DivisionNr", 0));
                                }
                                else
                                {
                                    lDictStockQuantity = StockProductInfo.gcGetProductAvailableStock(oClientInfo, oPPSOrder.oMember.get_lProp("ProductID", 0), oPPSOrder.oMember.get_lProp("VariantID", 0), sBaseUnit, 0);
                                }

                                lDictStockQuantity = lDictStockQuantity + lRemainingQuantity;

                                // Zusätzlich noch vorgeschlagene berücksichtigen
                                decimal lProposalQuantity = DataMethods.gcGetDBValue(oClientInfo, "SUM(Quantity)", "tdProductPlanning",
                                    "MainPosID=" + oPPSOrder.lPPSOrderID + " AND OrderPosID=0 AND PlanningType=6",
                                          0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                lDictStockQuantity = lDictStockQuantity + lProposalQuantity;

                                if (lDictStockQuantity < 0)
                                    lDictStockQuantity = 0;
                                break;

                            default:
                                lDictStockQuantity = 0;
                                break;
                        }
                        lRemainingQuantity = lRemainingQuantity - lDictStockQuantity;

                        // Unlike creation, a fully covered quantity is clamped to 0 and the update
                        // goes on.
                        if (lRemainingQuantity < 0)
                            lRemainingQuantity = 0;

                        if (lRemainingQuantity > lPosQuantity)
                            lRemainingQuantity = lPosQuantity;

                        // With NoOrderChangeWithNoPosChange set and State2 above 0, the order
                        // keeps its OrderQuantity. If OnBefore cached a previous quantity for this
                        // position and it differs from the newly computed remaining quantity, the
                        // method returns at once and changes nothing.
                        if (PPSOrderFunctions.glGetPPSProperty(oClientInfo, "NoOrderChangeWithNoPosChange", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", "")) != 0 &&
                            oPPSOrder.oStates.get_cProp("State2", 0) > 0)
                        {
                            if (oClientInfo.oSessionCache.gbExistsValue("PPS", "SalesEvent_PosQuantity",
                                oOrderPos.oMember.get_sProp("OrderPosID", "")))
                            {
                                decimal lOldPosQty = DataTypeFunctions.gcCCur(oClientInfo.oSessionCache.gvntGetValue("PPS", "SalesEvent_PosQuantity",
                                    oOrderPos.oMember.get_sProp("OrderPosID", ""), 0));
                                if (lOldPosQty != lRemainingQuantity)
                                    return true; // Menge wurde bearbeitet, daher dürfen wir sie nicht überschreiben
                            }

                            lRemainingQuantity = oPPSOrder.oMember.get_cProp("OrderQuantity", 0);
                        }


                        // The end date counts as changed when the stored date is null and a
                        // delivery date exists, or when the two dates differ after both are
                        // shifted by the same wait days.
                        lOldEnddate = oPPSOrder.oMember.get_dtProp("NextEnddate", DateTime.MinValue);

                        if (lOldEnddate == DataTypeFunctions.dtNull)
                        {
                            if (oOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue) == DataTypeFunctions.dtNull)
                                bChangeEnddate = false;
                            else
                                bChangeEnddate = true;
                        }
                        else if (lOldEnddate.AddDays(-1 * lWaitDaysScheduling) == oOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue).AddDays(-1 * lWaitDaysScheduling))
                            bChangeEnddate = false;
                        else
                            bChangeEnddate = true;

                        if (bChangeEnddate)
                        {
                            // Same rule as on creation: a null or booking-date delivery clears the
                            // end date; otherwise the delivery date minus wait days is used, with
                            // PlanningType 1.
                            if (oOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue) == DataTypeFunctions.dtNull || (oOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue) == oOrder.oMember.get_dtProp("BookingDate", DateTime.MinValue)))
                                oPPSOrder.oMember.set_Prop("NextEnddate", "");
                            else
                            {
                                oPPSOrder.oMember.set_Prop("NextEnddate", oOrderPos.oMember.get_dtProp("DeliveryDate", DateTime.MinValue).AddDays(-1 * lWaitDaysScheduling));
                                oPPSOrder.oMember.set_Prop("PlanningType", 1);
                            }
                        }

                        // This property is read with lOrderConfigID, not with the order's own
                        // configuration as the properties above are.
                        bool bUseName1 = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSOrderSalesCreateUseName1", 0,
                                lOrderConfigID) != 0;
                        if (bUseName1)
                        {
                            if (oOrderPos.oMember.get_sProp("Name1", "").bIsNotNullOrEmpty())
                            {
                                oPPSOrder.oMember.set_Prop("DescriptionText", oOrderPos.oMember.get_sProp("Name1", ""));
                            }
                        }

                        if (oPPSOrder.oMember.get_lProp("ProjectID", 0) !=
                            oOrder.oMember.get_lProp("ProjectID", 0))
                            bChangeProject = true;

                        if (bChangeProject)
                            oPPSOrder.oMember.set_Prop("ProjectID", oOrder.oMember.get_lProp("ProjectID", 0));

                        // bSave runs only when the end date or the project changed.
                        if (bChangeEnddate || bChangeProject)
                        {
                            if (!oPPSOrder.bSave(oClientInfo))
                            {
                                // On failure, the error list is cleared and replaced by one
                                // combined message: the position number first, then the original
                                // error text.
                                string sMsg = Dictionary.gsTranslate(oClientInfo, "Der Produktionsauftrag zu Belegposition $1 konnte nicht gespeichert werden.");
                                sMsg = StringFunctions.Replace(sMsg, "$1", oOrderPos.oMember.get_lProp("PosNumber", 0), false);
                                sMsg = sMsg + StringFunctions.vbCrLf() + oClientInfo.oErrors.sErrText();
                                oClientInfo.oErrors.bClear();
                                oClientInfo.oErrors.bAdd(sMsg);

                                return false;
                            }
                        }

                        if (!bIsOffer)
                        {
                            if (lPPSProposalID == 0)
                            {
                                // Without a proposal, an order whose State_1 is still 0 is treated
                                // as mode -1, so its quantity follows the position.
                                if (oPPSOrder.oStates.get_cProp("State_1", 0) == 0) lPPSCreateOrders = -1;
                            }

                            if (!bIsOffer)
                            {
                                int lPlanningType = 0;
                                // Only order modes adjust the order: the order and its sub-orders
                                // (by MainPPSOrderID) lose IsTemporary, then quantity and start
                                // state are set. Mode -1 maps to planning type 1 and mode -2 to
                                // planning type 2.
                                if (lPPSCreateOrders == -1 || lPPSCreateOrders == -2)
                                {
                                    if (lPPSCreateOrders == -1) lPlanningType = 1;
                                    if (lPPSCreateOrders == -2) lPlanningType = 2;

                                    DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrders", "IsTemporary=0", "PPSOrderID=" + lPPSOrderID);
                                    DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrders", "IsTemporary=0", "MainPPSOrderID=" + lPPSOrderID);

                                    // The last argument tells whether the new quantity is below
                                    // the order's current BaseQuantity.
                                    if (!PPSOrderFunctions.gbChangePPSOrderQuantity(oClientInfo, lPPSOrderID, lRemainingQuantity,
                                        lRemainingQuantity < oPPSOrder.oMember.get_cProp("BaseQuantity", 0)))
                                    {
                                        return false;
                                    }

                                    if (!PPSOrderFunctions.gbChangePPSOrderStartState(oClientInfo, lPPSOrderID, lRemainingQuantity, lPlanningType))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            #endregion
            // Also reached when the resource-list check fails or when no create or update branch
            // applies.
            return true;
        }
    }
}
