/*
 * Reacts to events for a purchase order passed as oParam, and acts only when one of two database
 * editions is licensed and sParams is "-1". OnBefore can cancel the event. When the order type's
 * StateOutput has the external-production bit, it checks each non-deleted position tied to a main
 * position: the externally provided components must be delivered and the source warehouse must
 * hold enough stock. When StateOutput has the delete bit, it blocks deleting or un-flagging
 * positions that already have external production orders. OnAfter runs
 * mSetExternalProductionOrderState, which calls mbCheckStockInPosition for each position or
 * variant to mark its external production order completed or open and to pass the stocked-in
 * quantity on to PPS or production order states. With the delete bit set, OnAfter then creates
 * external production orders for flagged resource-list positions and deletes those purchase
 * positions.
 */
using System;
using System.Collections.Generic;
using dorrador.TalsaLor.Purchase.Orders;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.PPS.PPSOrders;
using dorrador.TalsaLor.Stock.StockJournal;
using dorrador.TalsaLor.Stock.StockMain;
using dorrador.TalsaLor.Stock.StockValuation;
using dorrador.TalsaLor.Base.General;
using dorrador.TalsaLor.Stock.StockVariants;
using dorrador.TalsaLor.Stock.StockMovement;
using dorrador.TalsaLor.PPS.BatchOrders;
using dorrador.TalsaLor.Manufacturing.ProductionOrders;
using ComponentEnums = dorrador.TalsaLor.Manufacturing.Components.PublicEnums;
using ProductionOrderFunctions = dorrador.TalsaLor.Manufacturing.ProductionOrders.Functions;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Purchase.OrderTools {
    /// <summary>
    /// Implements ISysEvents2 and declares no fields, so each handler works only from its
    /// arguments, the general properties and the database, and calls share no state.
    /// </summary>
    public class ExternalProduction : ISysEvents2 {

        #region public methods

        /// <summary>
        /// After-handler. It first updates the completion and PPS or production state for orders
        /// whose type has the external-production output bit. For types with the delete bit, it
        /// then turns flagged positions into external production orders and collects their
        /// OrderPosIDs into one comma list, which it passes to a single delete call at the end. A
        /// failed create sets bError and returns before anything is deleted. A failure inside
        /// mSetExternalProductionOrderState sets bError but does not stop the later steps.
        /// </summary>
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg) {

            PurchaseOrder oOrder;

            int lProductID = 0;
            bool bCreateExternalProductionOrder;
            string sDeletePositionIDs = "";

            // Both edition checks must fail for the handler to return, so either licensed edition
            // is enough to continue.
            if (!Editions.gbCheckDBEditions(oClientInfo, "WWS256") && !Editions.gbCheckDBEditions(oClientInfo, "PPS4")) {
                return;
            }

            // Any sParams other than the literal "-1" ends the handler, and only after this check
            // is oParam cast to PurchaseOrder.
            if (sParams != "-1") {
                return;
            }

            oOrder = (PurchaseOrder)oParam;

            // StateOutput of the order's type is read as a bit mask, with 0 when no type row
            // matches, so a missing type enables neither step below.
            int lWantedOrderState = DataMethods.glGetDBValue(oClientInfo, "StateOutput", "tdPurchaseOrderTypes", "OrderType=" + oOrder.oMember.get_lProp("OrderType"), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The lWantedOrderState > 0 guard keeps a negative StateOutput from triggering the
            // state update even when the external-production bit is set in it.
            if (lWantedOrderState > 0 && (lWantedOrderState & (int)PurchaseEnums.wfEnumPurchaseOrderOutput.bitExternalProduction) != 0) {
                mSetExternalProductionOrderState(oClientInfo, oOrder, ref bError, ref sMsg);
            }


            // Returns unless StateOutput is non-negative and carries the delete bit, so for
            // example 0 or any negative value skips the creation and deletion loop entirely.
            if (lWantedOrderState < 0 || (lWantedOrderState & (int)PurchaseEnums.wfEnumPurchaseOrderOutput.bitDeleteExternalProductionOrder) == 0) {
                return;
            }

            // Only positions whose PosType equals tbPosType can qualify. For other types,
            // bCreateExternalProductionOrder stays false, which was set at the top of each pass.
            foreach (PurchaseOrderPos oPos in oOrder.Positions) {

                bCreateExternalProductionOrder = false;
                if (oPos.oMember.get_lProp("PosType") == (int)PurchaseEnums.wfEnumPosTypes.tbPosType) {
                    lProductID = oPos.oMember.get_lProp("ProductID");
                    bCreateExternalProductionOrder = oPos.oMember.get_bProp("ExternalProduction");
                }

                // A flagged position that is not yet linked to a production order position state
                // or a PPS order position qualifies only if its product's type is a resource list.
                // The position's ExternalProduction flag is replaced by IsResourceList, which
                // defaults to false when no type row is found.
                if (bCreateExternalProductionOrder && oPos.oMember.get_lProp("ProductionOrderPosStateID") == 0 && oPos.oMember.get_lProp("PPSOrderPosID") == 0) {
                    int lProductTypeID = DataMethods.glGetDBValue(oClientInfo, "ProductType", "tdProducts", "ProductID=" + lProductID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    bCreateExternalProductionOrder = DataMethods.gbGetDBValue(oClientInfo, "IsResourceList", "tdProductTypes", "ProductTypeID=" + lProductTypeID, false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }

                // A flagged position that is already linked to a production or PPS position keeps
                // its flag and is also turned into an external production order here, because the
                // resource-list lookup above is skipped for it.
                if (bCreateExternalProductionOrder) {
                    // alle Komponentenpositionen in einen Vorgang anlegen
                    if (!ExternalProductionMethods.gbCreateExternalProductionOrder(oClientInfo, oOrder, oPos, ref sMsg)) {
                        bError = true;
                        return;
                    }

                    // Builds the list in iteration order with commas only between IDs. For
                    // example, positions 101 and then 105 give "101,105".
                    if (sDeletePositionIDs.bIsNotNullOrEmpty()) {
                        sDeletePositionIDs += ",";
                    }

                    sDeletePositionIDs += oPos.oMember.get_lProp("OrderPosID");
                }
            }

            // Runs even when no position qualified, so the delete call then receives an empty ID
            // list. Its failure sets bError, and sMsg keeps whatever the delete method wrote into
            // it.
            if (!ExternalProductionMethods.gbDeletePurchaseOrderPositions(oClientInfo, oOrder.lOrderID, sDeletePositionIDs, ref sMsg)) {
                bError = true;
            }
        }

        /// <summary>
        /// Before-handler that can veto the event through bCancel. Each failed check sets bCancel,
        /// writes a translated message, usually followed by a line with position number, product
        /// number and Name1, and returns at once, so only the first problem is reported. The two
        /// stages are independent bit tests on StateOutput: supply and stock checks for the
        /// external-production bit, then checks that protect existing external production orders
        /// for the delete bit.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg) {

            //record variables
            decimal cStockInQuantity = 0;
            int lMainPositionID = 0;
            decimal cStockResult = 0;

            //query object for the recordset
            QueryParams oQueryParams;

            //current stockincheck
            bool bGeneralPropExProdStockIn = false;

            int lCurrentOrderState = 0;

            // Same gate as in OnAfter. Either edition, and sParams exactly "-1", must hold before
            // oParam is cast.
            if (!Editions.gbCheckDBEditions(oClientInfo, "WWS256") && !Editions.gbCheckDBEditions(oClientInfo, "PPS4")) {
                return;
            }

            if (sParams != "-1") {
                return;
            }

            PurchaseOrder oOrder = (PurchaseOrder)oParam;

            // Unlike OnAfter, this handler has no sign check on StateOutput, so only the bit tests
            // below decide which stages run.
            int lWantedOrderState = DataMethods.glGetDBValue(oClientInfo, "StateOutput", "tdPurchaseOrderTypes", "OrderType=" + oOrder.oMember.get_lProp("OrderType"), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            //check only if StockIn Flag is set
            if ((lWantedOrderState & (int)PurchaseEnums.wfEnumPurchaseOrderOutput.bitExternalProduction) != 0) {

                // External_ModeStockInProducts chooses, further down, whether the stock check
                // needs an existing stock session entry of one movement type (mode 0) or any
                // external production position (any other value).
                int lModeStockInProducts = GeneralProperties.glGetGeneralProperty(oClientInfo, "External_ModeStockInProducts", 0, 0, 0);

                // OrderState 0 selects the position's own BaseQuantity as cStockInQuantity. Any
                // other state selects the stored Backup_MainPosQuantity.
                lCurrentOrderState = oOrder.oMember.get_lProp("OrderState");

                foreach (PurchaseOrderPos oPurchasePos in oOrder.Positions) {
                    // Skips deleted positions and positions that are not tied to a main position,
                    // because external production orders are looked up by PurchaseOrderMainPosID.
                    if (oPurchasePos.oMember.get_lProp("PosDeleted") == 0 && oPurchasePos.oMember.get_lProp("MainPosID") != 0) {
                        lMainPositionID = oPurchasePos.oMember.get_lProp("MainPosID");

                        // stock in quantity of the position
                        cStockInQuantity = (lCurrentOrderState == 0 ? oPurchasePos.oMember.get_cProp("BaseQuantity") : oPurchasePos.oMember.get_cProp("Backup_MainPosQuantity"));
                        // The checks in this block run only when an external production order
                        // already exists for the main position. cStockInQuantity, chosen just
                        // above, is used as BackupQuantity and subtracted, so the check sees the
                        // change between the new quantity and the earlier one rather than the full
                        // quantity.
                        if (DataMethods.gbDBExists(oClientInfo, "o.PurchaseOrderID", "tdExternalProductionOrders o", "o.PurchaseOrderMainPosID=" + lMainPositionID, PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
                            // ManualStockFlag defaults to false when no row is found. When it is
                            // set, the delivery check is skipped, and only the stock check further
                            // down can still cancel.
                            bool bManualStockFlag = DataMethods.gbGetDBValue(oClientInfo, "ManualStockFlag", "tdExternalProductionOrders", "PurchaseOrderMainPosID=" + lMainPositionID, false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                            // keine positionen mit Entnahme durch fremdfertigung
                            if (!bManualStockFlag) {
                                // A fresh QueryParams per position starts with just
                                // MainPositionID. The variant loop adds and then removes its own
                                // three parameters, so each variant is queried with its values
                                // only.
                                oQueryParams = new QueryParams();
                                oQueryParams.AddParamLong("MainPositionID", lMainPositionID);
                                //check stock in for the external production provisions
                                if (oPurchasePos.Variants.Count() > 0) {
                                    foreach (PurchaseOrderPosVar oPurchasePosVar in oPurchasePos.Variants) {
                                        oQueryParams.AddParamCurr("StockInQuantity", oPurchasePosVar.oMember.get_cProp("BaseQuantity"));
                                        oQueryParams.AddParamCurr("BackupQuantity", cStockInQuantity);
                                        oQueryParams.AddParamInt("VariantID", oPurchasePosVar.oMember.get_lProp("VariantID"));

                                        // Groups each external production order of this variant
                                        // with its component quantity cp. An order is short when
                                        // the delivered DeliveryBaseQuantity sum is below cp times
                                        // the already stocked quantity, summed over positions
                                        // whose order type stocks into the warehouse, plus cp
                                        // times StockInQuantity minus cp times BackupQuantity.
                                        // Example: cp 2, stocked 10, StockIn 12, Backup 8 gives
                                        // 20+24-16 = 28, so a delivered total of 26 cancels.
                                        if (DataMethods.gbDBExistsPQ(oClientInfo, "o.OrderID", "tdExternalProductionOrders o " +
                                            " INNER JOIN tdExternalProductionOrderPos p ON o.OrderID=p.OrderID " +
                                            " INNER JOIN tdPurchaseOrderMainPos pomp ON o.PurchaseOrderMainPosID=pomp.MainPositionID " +
                                            " INNER JOIN tdPurchaseOrderPos pop ON pomp.MainPositionID=pop.MainPosID " +
                                            " LEFT JOIN tdPurchaseOrderPosVariants popv ON popv.OrderPosID=pop.OrderPosID AND ISNULL(popv.VariantID,0)=o.VariantID " +
                                            " INNER JOIN tdPurchaseOrders po ON pop.OrderID=po.OrderID " +
                                            " INNER JOIN tdPurchaseOrderTypes pot ON po.OrderType=pot.OrderType AND pot.WarehouseStock>0 " +
                                            " INNER JOIN tdComponentPos cp ON p.ComponentPosID=cp.ComponentPosID", "pomp.MainPositionID=@MainPositionID AND o.VariantID=@VariantID AND p.IsExternalProviding<>0 " +
                                            " GROUP BY o.OrderID,cp.BaseQuantity " +
                                            " HAVING SUM(p.DeliveryBaseQuantity)<((SUM(ISNULL(popv.BaseQuantity,pop.BaseQuantity))*cp.BaseQuantity)+(cp.BaseQuantity*@StockInQuantity)-(@BackupQuantity*cp.BaseQuantity))", oQueryParams)) {
                                            bCancel = true;
                                            sMsg = Dictionary.gsTranslate(oClientInfo, "Die Beistellartikel für den Fremdfertigungsauftrag wurden noch nicht vollständig entnommen.");
                                            sMsg += StringFunctions.vbCrLf() + oPurchasePos.oMember.get_sProp("PosNumber") + " " + oPurchasePos.oMember.get_sProp("ProductNumber") + " " + oPurchasePos.oMember.get_sProp("Name1");
                                            return;
                                        }

                                        // Removing the three per-variant parameters after each
                                        // pass leaves only MainPositionID for the next variant's
                                        // AddParam calls.
                                        oQueryParams.RemoveParam("VariantID");
                                        oQueryParams.RemoveParam("StockInQuantity");
                                        oQueryParams.RemoveParam("BackupQuantity");
                                    }
                                } else {
                                    // Without variants, StockInQuantity is the position's
                                    // BaseQuantity. When OrderState is 0, this equals
                                    // BackupQuantity, so the two terms cancel and the required
                                    // delivery is just State2 times the component quantity.
                                    oQueryParams.AddParamCurr("StockInQuantity", oPurchasePos.oMember.get_cProp("BaseQuantity"));
                                    oQueryParams.AddParamCurr("BackupQuantity", cStockInQuantity);

                                    // Compares each externally provided component row on its own,
                                    // with no grouping, against the main position's stored State2.
                                    // Example: State2 10, component quantity 3, StockIn 5, Backup
                                    // 4 needs 30+15-12 = 33, so a row delivering 32 cancels.
                                    if (DataMethods.gbDBExistsPQ(oClientInfo, "o.PurchaseOrderID", "tdExternalProductionOrders o " +
                                        "  INNER JOIN tdExternalProductionOrderPos p ON o.OrderID=p.OrderID " +
                                        "  INNER JOIN tdPurchaseOrderMainPos pomp ON o.PurchaseOrderMainPosID=pomp.MainPositionID " +
                                        "  INNER JOIN tdComponentPos cp ON p.ComponentPosID=cp.ComponentPosID", "pomp.MainPositionID=@MainPositionID " +
                                        "  AND p.IsExternalProviding<>0 " +
                                        "  AND p.DeliveryBaseQuantity<((pomp.State2*cp.BaseQuantity)+(cp.BaseQuantity*@StockInQuantity)-(@BackupQuantity*cp.BaseQuantity))", oQueryParams)) {
                                        bCancel = true;
                                        sMsg = Dictionary.gsTranslate(oClientInfo, "Die Beistellartikel für den Fremdfertigungsauftrag wurden noch nicht vollständig entnommen.");
                                        sMsg += StringFunctions.vbCrLf() + oPurchasePos.oMember.get_sProp("PosNumber") + " " + oPurchasePos.oMember.get_sProp("ProductNumber") + " " + oPurchasePos.oMember.get_sProp("Name1");
                                        return;
                                    }
                                }
                            }

                            // general property skip if all was stocked in first
                            bGeneralPropExProdStockIn = GeneralProperties.gbGetGeneralProperty(oClientInfo, "SkipExternalProductionStockInCheck", false, 0, 0);
                            // The general property SkipExternalProductionStockInCheck, default
                            // false, turns off the whole warehouse stock check below. The delivery
                            // check above is not affected by it.
                            if (!bGeneralPropExProdStockIn) {

                                string sTable;
                                string sWhere;

                                // In mode 0 the stock check starts only after a stock session
                                // entry with MovementType 22 exists. That entry is linked through
                                // ReferenceEntity 'ExternalProductionOrderPos' and the external
                                // production position's OrderPosID cast to text. In any other
                                // mode, any external production position of the main position is
                                // enough.
                                if (lModeStockInProducts == 0) {
                                    sTable = "tdExternalProductionOrders inner join tdExternalProductionOrderPos on tdExternalProductionOrderPos.OrderID = tdExternalProductionOrders.Orderid " +
                                                                          "inner join tdStockSessionPos on tdStockSessionPos.ReferenceInfo = cast(tdExternalProductionOrderPos.OrderPosID as nvarchar(50)) and tdStockSessionPos.ReferenceEntity = 'ExternalProductionOrderPos'";
                                    sWhere = "tdStockSessionPos.MovementType=22 AND tdExternalProductionOrders.PurchaseOrderMainPosID=" + oPurchasePos.oMember.get_lProp("MainPosID");
                                } else // sonst alle Artikel prüfen
                                {
                                    sTable = " tdExternalProductionOrders inner join tdExternalProductionOrderPos on tdExternalProductionOrderPos.OrderID = tdExternalProductionOrders.Orderid ";
                                    sWhere = "tdExternalProductionOrders.PurchaseOrderMainPosID=" + oPurchasePos.oMember.get_lProp("MainPosID");
                                }

                                // Only the existence of a matching row matters here, so "*" is
                                // selected and no values are read.
                                if (DataMethods.gbDBExists(oClientInfo, "*", sTable, sWhere, PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
                                    // stock in quantity of the position
                                    oQueryParams = new QueryParams();
                                    oQueryParams.AddParamLong("MainPositionID", lMainPositionID);
                                    //check stock in for the external production provisions
                                    if (oPurchasePos.Variants.Count() > 0) {
                                        foreach (PurchaseOrderPosVar oPurchasePosVar in oPurchasePos.Variants) {
                                            // External production orders are keyed by the main
                                            // variant, so the purchase variant is mapped to it
                                            // before it is used as the VariantID parameter for
                                            // this variant's part query.
                                            int lMainVariantID = StockVariant.glGetMainVariantID(oClientInfo, oPurchasePos.oMember.get_lProp("ProductID"), oPurchasePosVar.oMember.get_lProp("VariantID"));
                                            oQueryParams.AddParamCurr("StockInQuantity", oPurchasePosVar.oMember.get_cProp("BaseQuantity"));
                                            oQueryParams.AddParamCurr("BackupQuantity", cStockInQuantity);
                                            oQueryParams.AddParamInt("VariantID", lMainVariantID);

                                            //get all purchase ordered positions where product
                                            Recordset rsPurchaseVarParts = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "cp.BaseQuantity as ComponentQuantity,p.ProductID,p.VariantID,p.TargetWarehouseID,p.MovementTypeID,p.OrderPosID", "tdExternalProductionOrders o " +
                                            "INNER JOIN tdExternalProductionOrderPos p ON o.OrderID=p.OrderID " +
                                            "INNER JOIN tdPurchaseOrderMainPos pomp ON o.PurchaseOrderMainPosID=pomp.MainPositionID " +
                                            "INNER JOIN tdPurchaseOrderPos pop ON pomp.MainPositionID=pop.MainPosID " +
                                            " INNER JOIN tdComponentPos cp ON p.ComponentPosID=cp.ComponentPosID", "pomp.MainPositionID=@MainPositionID " +
                                            "AND o.VariantID=@VariantID " +
                                            "AND p.IsExternalProviding<>0", oQueryParams);

                                            //go through the part recordset
                                            while (!rsPurchaseVarParts.EOF) {

                                                cStockResult = 0;
                                                // For parts whose movement type is stock-in from
                                                // external production, the available quantity is the
                                                // summed Quantity of the stock session entries that
                                                // reference that external production position. For
                                                // all other parts it is the current stock of the
                                                // part's product and variant in its target
                                                // warehouse.
                                                if (rsPurchaseVarParts.get_Item("MovementTypeID").lValue == (int)StockJournalEnums.wfEnumStockJournalTypes.tbStockInExternalProduction) {
                                                    //get stock positions from stock session posi
                                                    cStockResult = DataMethods.gcGetDBValue(oClientInfo, "SUM(Quantity)", "tdStockSessionPos", "ReferenceEntity='ExternalProductionOrderPos' AND ReferenceInfo='" + rsPurchaseVarParts.get_Item("OrderPosID").sValue + "'", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                                } else {
                                                    cStockResult = StockProductInfo.gcGetWarehouseStock(oClientInfo, rsPurchaseVarParts.get_Item("ProductID").lValue, rsPurchaseVarParts.get_Item("VariantID").lValue, rsPurchaseVarParts.get_Item("TargetWarehouseID").lValue);
                                                }

                                                //remove stock from the passed stock quantity
                                                if (cStockResult - ((oPurchasePosVar.oMember.get_cProp("BaseQuantity") * rsPurchaseVarParts.get_Item("ComponentQuantity").cValue) - (cStockInQuantity * rsPurchaseVarParts.get_Item("ComponentQuantity").cValue)) < 0) {
                                                    // Reached when available stock minus the needed
                                                    // quantity, which is the variant BaseQuantity times
                                                    // ComponentQuantity minus cStockInQuantity times
                                                    // ComponentQuantity, is below zero. Example: stock
                                                    // 10, variant quantity 10, component quantity 2,
                                                    // cStockInQuantity 4 needs 20-8 = 12 and gives -2,
                                                    // so the event is cancelled.
                                                    bCancel = true;
                                                    sMsg = Dictionary.gsTranslate(oClientInfo, "Die Beistellartikel haben nicht genug Bestand auf dem Entnahmelager.");
                                                    sMsg += StringFunctions.vbCrLf() + oPurchasePos.oMember.get_sProp("PosNumber") + " " + oPurchasePos.oMember.get_sProp("ProductNumber") + " " + oPurchasePos.oMember.get_sProp("Name1");
                                                    return;
                                                }
                                                rsPurchaseVarParts.MoveNext();
                                            }

                                            oQueryParams.RemoveParam("VariantID");
                                            oQueryParams.RemoveParam("StockInQuantity");
                                            oQueryParams.RemoveParam("BackupQuantity");
                                        }
                                    } else {
                                        oQueryParams.AddParamCurr("StockInQuantity", oPurchasePos.oMember.get_cProp("BaseQuantity"));
                                        oQueryParams.AddParamCurr("BackupQuantity", cStockInQuantity);

                                        //get all purchase ordered positions where product
                                        Recordset rsPurchaseParts = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "cp.BaseQuantity as ComponentQuantity,p.ProductID,p.VariantID,p.TargetWarehouseID,p.MovementTypeID,p.OrderPosID", "tdExternalProductionOrders o " +
                                        "INNER JOIN tdExternalProductionOrderPos p ON o.OrderID=p.OrderID " +
                                        "INNER JOIN tdPurchaseOrderMainPos pomp ON o.PurchaseOrderMainPosID=pomp.MainPositionID " +
                                        "INNER JOIN tdPurchaseOrderPos pop ON pomp.MainPositionID=pop.MainPosID " +
                                        " INNER JOIN tdComponentPos cp ON p.ComponentPosID=cp.ComponentPosID", "pomp.MainPositionID=@MainPositionID " +
                                        "AND p.IsExternalProviding<>0", oQueryParams);

                                        //go through the part recordset
                                        while (!rsPurchaseParts.EOF) {

                                            cStockResult = 0;
                                            // Unlike the variant branch, this branch uses the
                                            // summed QuantityRemoved from the stock journal rows
                                            // of the session entries that reference the external
                                            // production position, and not their Quantity.
                                            if (rsPurchaseParts.get_Item("MovementTypeID").lValue == (int)StockJournalEnums.wfEnumStockJournalTypes.tbStockInExternalProduction) {
                                                //get stock positions from stock session posi
                                                cStockResult = DataMethods.gcGetDBValue(oClientInfo, "SUM(QuantityRemoved)", "tdStockSessionPos ssp INNER JOIN tdStockJournalMain sjm ON ssp.PosID=sjm.PosID", "ReferenceEntity='ExternalProductionOrderPos' AND ReferenceInfo='" + rsPurchaseParts.get_Item("OrderPosID").sValue + "'", 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                            } else {
                                                cStockResult = StockProductInfo.gcGetWarehouseStock(oClientInfo, rsPurchaseParts.get_Item("ProductID").lValue, rsPurchaseParts.get_Item("VariantID").lValue, rsPurchaseParts.get_Item("TargetWarehouseID").lValue);
                                            }

                                            //remove stock from the passed stock quantity
                                            decimal cQuantity = (oPurchasePos.oMember.get_cProp("BaseQuantity") * rsPurchaseParts.get_Item("ComponentQuantity").cValue) - (cStockInQuantity * rsPurchaseParts.get_Item("ComponentQuantity").cValue);
                                            // The needed quantity is rounded to the product's
                                            // BaseDecimals, 0 when none is found, with commercial
                                            // rounding before it is compared. Example: base
                                            // quantity 3 and component quantity 0.3333 give
                                            // 0.9999, which becomes 1.00 at two decimals.
                                            int lDecimals = DataMethods.glGetDBValuePQ(oClientInfo, "BaseDecimals", "tdProducts", "ProductID=@ProductID", new QueryParams("ProductID", rsPurchaseParts.get_Item("ProductID").lValue), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                            decimal cQuantityRounded = DataTypeFunctions.gcRound(cQuantity, lDecimals, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);

                                            // A result below zero after subtracting the rounded
                                            // need cancels the event. Example: stock 0.99 against
                                            // a rounded need of 1.00 leaves -0.01.
                                            cStockResult -= cQuantityRounded;
                                            if (cStockResult < 0) {
                                                bCancel = true;
                                                sMsg = Dictionary.gsTranslate(oClientInfo, "Die Beistellartikel haben nicht genug Bestand auf dem Entnahmelager.");
                                                sMsg += StringFunctions.vbCrLf() + oPurchasePos.oMember.get_sProp("PosNumber") + " " + oPurchasePos.oMember.get_sProp("ProductNumber") + " " + oPurchasePos.oMember.get_sProp("Name1");
                                                return;
                                            }
                                            rsPurchaseParts.MoveNext();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Protection stage. With the delete bit set, a position that is being deleted, or that
            // is no longer flagged as ExternalProduction, may not keep an external production
            // order keyed to its OrderPosID.
            if ((lWantedOrderState & (int)PurchaseEnums.wfEnumPurchaseOrderOutput.bitDeleteExternalProductionOrder) != 0) {
                foreach (PurchaseOrderPos oPurchasePos in oOrder.Positions) {
                    // gelöschte Positionen
                    if (oPurchasePos.oMember.get_lProp("PosDeleted") == -1) {
                        // Deleted positions carry PosDeleted -1. The lookup uses
                        // PurchaseOrderPosID, not the main position ID used by the stock checks
                        // above.
                        if (DataMethods.gbDBExists(oClientInfo, "PurchaseOrderID", "tdExternalProductionOrders", "PurchaseOrderPosID=" + oPurchasePos.oMember.get_lProp("OrderPosID"), PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
                            bCancel = true;
                            sMsg = Dictionary.gsTranslate(oClientInfo, "Für eine zu löschende Position($1) existieren bereits Fremdfertigungsaufträge.");
                            // The translated message holds a "$1" placeholder, which is replaced
                            // with the position number so the user can find the blocking position.
                            sMsg = StringFunctions.Replace(sMsg, "$1", oPurchasePos.oMember.get_lProp("PosNumber"), true);
                            return;
                        }
                    } else if (oPurchasePos.oMember.get_lProp("ExternalProduction") == 0) // oder als "nicht ExternalProduction" geändert worden bzw. das Produkt geändert wurde, bei dem ExternalProduction nicht zutreffend ist
                      {
                        // Covers positions whose flag was turned off, or whose product was changed
                        // to one where external production does not apply, while an order for them
                        // already exists.
                        if (DataMethods.gbDBExists(oClientInfo, "PurchaseOrderID", "tdExternalProductionOrders", "PurchaseOrderPosID=" + oPurchasePos.oMember.get_lProp("OrderPosID"), PublicEnums.wfEnumDataSources.wfDataSourceClient)) {
                            bCancel = true;
                            sMsg = Dictionary.gsTranslate(oClientInfo, "Für eine geänderte Position($1) existieren bereits Fremdfertigungsaufträge.");
                            sMsg = StringFunctions.Replace(sMsg, "$1", oPurchasePos.oMember.get_lProp("PosNumber"), true);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Informational event. It does nothing and leaves sMsg unchanged.
        /// </summary>
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg) {
        }

        #endregion

        #region private methods

        //internal
        static private void mSetExternalProductionOrderState(ClientInfo oClientInfo, PurchaseOrder oOrder, ref bool bError, ref string sMsg) {
            // Visits each position tied to a main position and calls mbCheckStockInPosition once
            // per variant, or once with a null variant when there are none. A failure sets bError
            // and copies the collected error text into sMsg. The loop keeps going, so a later
            // failure overwrites sMsg.
            bool bUsePPSOrders = PPSOrderFunctions.gbGetUsePPSOrders(oClientInfo);

            int lPurchaseOrderMainPosID;
            foreach (PurchaseOrderPos oPos in oOrder.Positions) {
                lPurchaseOrderMainPosID = oPos.oMember.get_lProp("MainPosID");
                if (lPurchaseOrderMainPosID != 0) {
                    //variants
                    if (oPos.Variants.Count() > 0) {
                        // Variants are read by index and cast to PurchaseOrderPosVar, so that each
                        // variant's own VariantID and Quantity are used for the order lookup.
                        for (int lVariantIndex = 0; lVariantIndex < oPos.Variants.Count(); lVariantIndex++) {                            
                            if (!mbCheckStockInPosition(oClientInfo, oPos, (PurchaseOrderPosVar)oPos.Variants.get_Item(lVariantIndex))) {
                                bError = true;
                                sMsg = oClientInfo.oErrors.sErrText();
                            }
                        }
                    } else {
                        if (!mbCheckStockInPosition(oClientInfo, oPos, null)) {
                            bError = true;
                            sMsg = oClientInfo.oErrors.sErrText();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes one cost row into tdPPSOrderCalculation under a newly reserved record ID. It then
        /// raises an after-event carrying the same values, so subscribers see exactly the inserted
        /// row. Any exception is caught, and its message is added to oClientInfo.oErrors behind a
        /// translated prefix, so callers only get true or false.
        /// </summary>
        static private bool mbInsertCostInformation(ClientInfo oClientInfo, int lRecordTypeID, int lPPSOrderID, int lPPSOrderPosID, int lPPSJournalID, int lCostTypeID, decimal cCostValue, decimal cQuantity, int lResourceID, int lRecordTypeSubID) {
            //v3.1.112
            try {
                string sSql;

                // variables for the new tdPPSOrderCalculation recordset
                int lNewID;
                dorrador.Sys.Data.QueryParams oQryParams = new dorrador.Sys.Data.QueryParams();

                // create new id
                lNewID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSOrderCalculation");

                // Every column value goes in as a query parameter, so the INSERT text stays fixed
                // and none of the values are concatenated into the SQL.
                oQryParams.AddParam("PPSOrderCalculationID", lNewID);
                oQryParams.AddParam("RecordTypeID", lRecordTypeID);
                oQryParams.AddParam("PPSOrderID", lPPSOrderID);
                oQryParams.AddParam("PPSOrderPosID", lPPSOrderPosID);
                oQryParams.AddParam("PPSJournalID", lPPSJournalID);
                oQryParams.AddParam("CostTypeID", lCostTypeID);
                oQryParams.AddParam("CostValue", cCostValue);
                oQryParams.AddParam("Quantity", cQuantity);
                oQryParams.AddParam("ResourceID", lResourceID);
                oQryParams.AddParam("RecordTypeSubID", lRecordTypeSubID);

                sSql = "INSERT tdPPSOrderCalculation (PPSOrderCalculationID,RecordTypeID,PPSOrderID,PPSOrderPosID,PPSJournalID,CostTypeID,CostValue,Quantity,ResourceID,RecordTypeSubID) " + "VALUES(@PPSOrderCalculationID,@RecordTypeID,@PPSOrderID,@PPSOrderPosID,@PPSJournalID,@CostTypeID,@CostValue,@Quantity,@ResourceID,@RecordTypeSubID) ";

                // The event below is raised only after the insert, because an exception in the
                // insert jumps to the catch block and skips the event.
                dorrador.Sys.Data.DataMethods2.glDBExecutePQ(oClientInfo, sSql, oQryParams);

                DynamicObject oPara = new DynamicObject();
                oPara.set_Prop("PPSOrderCalculationID", lNewID);
                oPara.set_Prop("RecordTypeID", lRecordTypeID);
                oPara.set_Prop("PPSOrderID", lPPSOrderID);
                oPara.set_Prop("PPSOrderPosID", lPPSOrderPosID);
                oPara.set_Prop("PPSJournalID", lPPSJournalID);
                oPara.set_Prop("CostTypeID", lCostTypeID);
                oPara.set_Prop("CostValue", cCostValue);
                oPara.set_Prop("Quantity", cQuantity);
                oPara.set_Prop("ResourceID", lResourceID);
                oPara.set_Prop("RecordTypeSubID", lRecordTypeSubID);
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "PPSOrdersCalculationFunctions", "InsertCostInformation", "", oPara);
                return true;
            } catch (Exception e) {
                // The exception is not rethrown. The caller has to read oClientInfo.oErrors to see
                // why false was returned.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "unbekannter Fehler bei dem Setzen der Kalkulationseinträge:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Finds the external production order for a main position and variant, decides whether it
        /// is completed from ordered versus stocked-in totals or from the main position's
        /// Completed1 flag, and stores that on the order. It then pushes the stocked-in State2
        /// quantity into either a PPS order or position, or into a production order. It returns
        /// true when there is no order or no main-position row, and false only when a state update
        /// fails, with the reason added to oClientInfo.oErrors.
        /// </summary>
        static private bool mbCheckStockInPosition(ClientInfo oClientInfo, PurchaseOrderPos oPos, PurchaseOrderPosVar oVar) {
            int lMainPositionID, lVariantID, lOrderID;
            decimal cPosQuantity;
            Recordset rsPositions;
            string sWhere;
            bool bUsePPSOrders;

            QueryParams oQuery = new QueryParams();

            //v3.01.172
            bUsePPSOrders = PPSOrderFunctions.gbGetUsePPSOrders(oClientInfo);

            // A null oVar means the whole position. VariantID 0 then matches external production
            // orders stored without a variant.
            lMainPositionID = oPos.oMember.get_lProp("MainPosID");

            //variant
            if (oVar != null) {
                lVariantID = oVar.oMember.get_lProp("VariantID");
                cPosQuantity = oVar.oMember.get_cProp("Quantity");
            }
            //no variant
            else {
                lVariantID = 0;
                cPosQuantity = oPos.oMember.get_cProp("Quantity");
            }

            oQuery.AddParam("MainPosID", lMainPositionID);
            oQuery.AddParam("VariantID", lVariantID);
            oQuery.AddParam("Quantity", cPosQuantity);

            // OrderID defaults to 0 when no external production order matches, and 0 makes the
            // method return true without any changes.
            lOrderID = DataMethods.glGetDBValuePQ(oClientInfo, "OrderID", "tdExternalProductionOrders", "PurchaseOrderMainPosID=@MainPosID AND VariantID=@VariantID", oQuery, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            //External purchase-production exists
            if (lOrderID != 0) {

                if (lVariantID > 0) {
                    // With a variant, State1 and State2 are computed from variant base quantities
                    // over all purchase positions of this main position. State1 counts orders
                    // whose type has StateOutput=1, and State2 counts orders whose type has
                    // WarehouseStock=1. The stored Completed1 and Completed2 flags are read
                    // alongside.
                    rsPositions = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "(SELECT SUM(popv.BaseQuantity) " +
                          "FROM tdPurchaseOrders po INNER JOIN tdPurchaseOrderPos pop ON po.OrderID=pop.OrderID " +
                          "INNER JOIN tdPurchaseOrderPosVariants popv ON pop.OrderPosID=popv.OrderPosID " +
                          "WHERE pop.MainPosID=tdPurchaseOrderMainPos.MainPositionID AND popv.VariantID=@VariantID " +
                          "AND po.OrderType IN (SELECT OrderType FROM tdPurchaseOrderTypes WHERE StateOutput=1)) as State1,(SELECT SUM(popv.BaseQuantity) " +
                          "FROM tdPurchaseOrders po INNER JOIN tdPurchaseOrderPos pop ON po.OrderID=pop.OrderID " +
                          "INNER JOIN tdPurchaseOrderPosVariants popv ON pop.OrderPosID=popv.OrderPosID " +
                          "WHERE pop.MainPosID=tdPurchaseOrderMainPos.MainPositionID AND popv.VariantID=@VariantID " +
                          "AND po.OrderType IN (SELECT OrderType FROM tdPurchaseOrderTypes WHERE WarehouseStock=1)) as State2," +
                      "Completed1,Completed2", "tdPurchaseOrderMainPos", "MainPositionID=@MainPosID", oQuery);
                } else {
                    // Without a variant, the totals stored on the main position row are used as
                    // they are.
                    rsPositions = DataMethods.grsGetDBRecordset(oClientInfo, "State1,State2," +
                      "Completed1,Completed2", "tdPurchaseOrderMainPos", "MainPositionID=" + lMainPositionID);
                }

                // No main-position row means there is nothing to compare, so the method skips to
                // the final return true.
                if (!rsPositions.EOF) {
                    // v4.4.100 07.07.2015 : jetzt wird nicht mehr der Status der Hauptposition angeschaut sondern die Summe der dazu definierten Positionen nachdem das Artikelkennzeichen ausgewertet wurde

                    bool bMainPos = GeneralProperties.gbGetGeneralProperty(oClientInfo, "External_ManualClosedPositionsClosesExternalProduction", false, 0, 0);

                    bool bClosed = false;


                    // When External_ManualClosedPositionsClosesExternalProduction is set, the main
                    // position's Completed1 flag alone decides. Otherwise the quantities decide.
                    if (bMainPos) {
                        bClosed = rsPositions.get_Item("Completed1").bValue;
                    } else {
                        // The order counts as closed once the stocked-in State2 reaches the
                        // ordered State1. Example: 10 ordered and 6 stocked in stay open, and 10
                        // and 10 close it.
                        if (rsPositions.get_Item("State1").cValue > rsPositions.get_Item("State2").cValue) {
                            bClosed = false;
                        } else {
                            bClosed = true;
                        }
                    }

                    if (!bClosed) {
                        // This value is used as the SET clause of the update below, and the update
                        // targets only the one external production order found above.
                        sWhere = "Completed=0";
                        DataMethods2.glDBUpdatePQ(oClientInfo, "tdExternalProductionOrders", sWhere, "OrderID=@OrderID", new QueryParams("OrderID", lOrderID));
                    } else {
                        // A closed order is completed through
                        // ExternalProductionMethods.gbSetOrderCompleted instead of a plain column
                        // update.
                        sWhere = "Completed=-1";
                        ExternalProductionMethods.gbSetOrderCompleted(oClientInfo, lOrderID);
                    }

                    if (bUsePPSOrders) {
                        // PPS updates need a linked PPS order position. When the position also
                        // carries a PPS order ID, the whole PPS order is set to batch-finished
                        // instead of updating the position state.
                        if (oPos.oMember.get_lProp("PPSOrderPosID") != 0) {
                            if (oPos.oMember.get_lProp("PPSOrderID") != 0) {
                                // State2, the stocked-in quantity, is passed as the quantity, and
                                // a failure ends the method with false.
                                if (!PPSOrderStateFunctions.gbSetOrderState(oClientInfo, oPos.oMember.get_lProp("PPSOrderID"), (int)PPSEnums.wfEnumPPSOrderStates.tlBatchFinished, rsPositions.get_Item("State2").cValue, true)) {
                                    return false;
                                }
                            } else {
                                // The PPS position is loaded only to read its component position
                                // type. Only external or internal work-process positions get
                                // confirmation entries and a state change.
                                PPSOrderPos oPPSPos = new PPSOrderPos();
                                oPPSPos.bLoad(oClientInfo, oPos.oMember.get_lProp("PPSOrderPosID"), false);
                                if (oPPSPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.tlPospostypeexternal || oPPSPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.tlPospostypeinternal) {

                                    // The PPS order's configuration ID is needed to read the
                                    // per-configuration PPS property used below.
                                    int lConfigID = DataMethods.glGetDBValue(oClientInfo, "PPSOrderConfigID", "tdPPSOrders", "PPSOrderID=" + oPos.oMember.get_lProp("PPSOrderID"), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                    // stockIn -> T-BA-Menge => Rüstzeitkosten kalkulieren und Rückmeldungen anlegen
                                    PPSOrderConfirmFunctions.gbCreatePPSOrderConfirmEntries(oClientInfo, oPPSPos.oMember.get_lProp("PPSOrderID"), oPPSPos.oMember.get_lProp("PPSOrderPosID"), rsPositions.get_Item("State2").cValue, 0, false, true);


                                    // With UseStockInPriceForExternalWorkProcesses set for an
                                    // external position, the temporary confirmation costs of the
                                    // current user for this PPS position are overwritten with the
                                    // purchase position's InternalTurnover. Only cost types marked
                                    // IsCostPerUnit are changed.
                                    if (oPPSPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.tlPospostypeexternal && PPSOrderFunctions.glGetPPSProperty(oClientInfo, "UseStockInPriceForExternalWorkProcesses", 0, lConfigID) != 0) {
                                        //neue Fremdbearbeitung und Fremdbearbeitungskosten einstellung Einkaufspreis
                                        //v4.7.908
                                        decimal cInternalTurnover = oPos.oMember.get_cProp("InternalTurnover");
                                        decimal cBaseQuantity = oPos.oMember.get_cProp("BaseQuantity");
                                        if (cBaseQuantity == 0) {
                                            cBaseQuantity = 1;
                                        }

                                        // User initials and InternalTurnover go into the SQL
                                        // through gs2Sql. The confirmation entries created just
                                        // above are what this update changes, so the order of the
                                        // two calls matters.
                                        int lCount = DataMethods2.glDBUpdate(oClientInfo, "tsTempPPSConfirmCosts", "CostValue=" + cInternalTurnover.gs2Sql(), "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + " AND PPSOrderPosID=" + oPos.oMember.get_lProp("PPSOrderPosID") + " AND CostTypeID IN (SELECT CostTypeID FROM tdCostTypes WHERE IsCostPerUnit<>0)");
                                    }

                                    // By default the externally ordered quantity equals State2,
                                    // the quantity stocked in on the purchase side.
                                    decimal cQuantity = rsPositions.get_Item("State2").cValue;

                                    string sExternalUnitConverionFormula = DataMethods.gsGetDBValue(oClientInfo, "ExternalUnitConverionFormula", "tdPPSOrderPositions", "PPSOrderPosID=" + oPos.oMember.get_lProp("PPSOrderPosID"), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                                    if (!String.IsNullOrEmpty(sExternalUnitConverionFormula)) {
                                        DynamicObject dynClient = new DynamicObject();

                                        // The conversion formula is evaluated with $Quantity$
                                        // replaced by 1 to get a per-unit factor, and State2 is
                                        // divided by it. Example: a factor of 4 and State2 20 give
                                        // 5. This is decimal division, so a factor of 0 throws
                                        // DivideByZeroException.
                                        decimal cFormulaResult = QuantityFormulas.gcEvaluateFormula(oClientInfo, -1, dynClient, StringFunctions.Replace(sExternalUnitConverionFormula, "$Quantity$", 1, false));
                                        cQuantity = rsPositions.get_Item("State2").cValue / cFormulaResult;
                                    }
                                    // - v3.01.171: Fremdfertigung, Einkaufspositionenstand setzen



                                    if (!PPSOrderPosStateFunctions.gbSetOrderPosStateDirect(oClientInfo, oPos.oMember.get_lProp("PPSOrderPosID"), (int)PPSEnums.wfEnumPPSOrderPosStates.tbPosStateExternalOrdered, cQuantity, 0)) {
                                        // A failed state change on the PPS position ends the
                                        // method with false. The external production order's
                                        // completion flag set earlier stays as it was written.
                                        return false;
                                    }
                                }
                            }
                        }
                    } else {
                        //New Hauptproduktionsvorgang in erstem Verarbeitungsprozess.
                        if (oPos.oMember.get_lProp("ProductionOrderPosStateID") != 0) {
                            // Without PPS orders, the link goes through the production order
                            // position state to its parent production order position, whose
                            // component type picks one of the two branches below.
                            int lProductionPosIDParent = DataMethods.glGetDBValue(oClientInfo, "ProductionOrderPosID", "tdProductionOrderPositionStates", "ProductionOrderPositionStateID=" + oPos.oMember.get_lProp("ProductionOrderPosStateID"), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            Recordset rsProductionParent = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProductionOrderPositions", "ProductionOrderPosID=" + lProductionPosIDParent, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

                            if (!rsProductionParent.EOF) {
                                // External-production-store parent. Its position states are first
                                // set to the stock-in-external state with State2 and the purchase
                                // InternalTurnover as price, and then the production order header
                                // is moved to the header state derived from that position state.
                                if (rsProductionParent.get_Fields("ComponentPosTypeID").lValue == (int)ComponentEnums.wfEnumComponentPosTypes.wfCompExternalProductionStore) {
                                    //bestandseinbuchungsmenge9
                                    int lStockedInHeaderState, lProductionOrderID;
                                    decimal cExternalPrice;
                                    string sMessage;
                                    //Productionpos From Header
                                    //FirstPos

                                    lStockedInHeaderState = ProductionOrderFunctions.glGetProductionStateID(oClientInfo, false, (ComponentEnums.wfEnumComponentPosTypes)rsProductionParent.get_Fields("ComponentPosTypeID").lValue, ProductionOrderFunctions.wfEnumProductionStateTypes.tlPopliststatetypestockInExternel);

                                    // InternalTurnover of the purchase position serves as the
                                    // external price passed along with the position state update.
                                    cExternalPrice = oPos.oMember.get_cProp("InternalTurnover");
                                    lProductionOrderID = rsProductionParent.get_Fields("ProductionOrderID").lValue;

                                    sMessage = ProductionOrderFunctions.gsSetProductionPosStates(oClientInfo, lProductionPosIDParent, rsPositions.get_Fields("State2").cValue, lStockedInHeaderState, cExternalPrice, lProductionOrderID);

                                    if (sMessage != "OK") {
                                        oClientInfo.oErrors.bAdd(sMessage);
                                        return false;
                                    }

                                    //OrderHeader
                                    decimal cQuantity = 0;
                                    decimal cOrderPrice = 0;
                                    // The header update passes quantity 0 and an order price of 0
                                    // by reference. Anything other than the result "OK" is
                                    // recorded as an error and gives false.
                                    sMessage = ProductionOrderFunctions.gsSetProductionOrderState(oClientInfo, lProductionOrderID, ProductionOrderFunctions.glGetHeaderStateIDFromPosStateID(oClientInfo, lStockedInHeaderState), cQuantity, ref cOrderPrice, false, false, true);
                                    if (sMessage != "OK") {
                                        oClientInfo.oErrors.bAdd(sMessage);
                                        return false;
                                    }
                                    // After both updates return "OK", that text is still added to
                                    // oClientInfo.oErrors before the method returns true.
                                    oClientInfo.oErrors.bAdd(sMessage);
                                    return true;

                                } else if (rsProductionParent.get_Fields("ComponentPosTypeID").lValue == (int)ComponentEnums.wfEnumComponentPosTypes.wfCompStock) {
                                    // Stock-type parent. The production order to update is the one
                                    // referenced by ReferenceProductionOrderID, not the parent's
                                    // own ProductionOrderID.
                                    int lProductionOrderID = rsProductionParent.get_Fields("ReferenceProductionOrderID").lValue;

                                    int lStockedInHeaderState;
                                    decimal cExternalPrice;
                                    string sMessage;

                                    // Looks up the header order-state ID for a plain component,
                                    // then sets the referenced production order to it with State2
                                    // as quantity and InternalTurnover as the price passed by
                                    // reference.
                                    lStockedInHeaderState = ProductionOrderFunctions.glGetProductionStateID(oClientInfo, true, ComponentEnums.wfEnumComponentPosTypes.wfComponent, ProductionOrderFunctions.wfEnumProductionStateTypes.tlPopliststateTypeOrderState);
                                    cExternalPrice = oPos.oMember.get_cProp("InternalTurnover");
                                    sMessage = ProductionOrderFunctions.gsSetProductionOrderState(oClientInfo, lProductionOrderID, lStockedInHeaderState, (rsPositions.get_Fields("State2").cValue), ref cExternalPrice);

                                    if (sMessage != "OK") {
                                        oClientInfo.oErrors.bAdd(sMessage);
                                        return false;
                                    }
                                    oClientInfo.oErrors.bAdd(sMessage);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            // Reached when nothing needed updating or the PPS path finished, and also when the
            // production parent row is missing or has any other component type.
            return true;
        }

        #endregion
    }
}
