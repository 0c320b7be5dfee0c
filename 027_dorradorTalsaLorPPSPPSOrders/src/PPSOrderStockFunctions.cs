/*
 * Builds the stock receipts of a production order in a scratch table, tsTempPPSFinalStock, and
 * books them. Every row in that table is keyed by the current user's initials and the order ID.
 * gbCreateStockInEntries clears the user's rows for the order and refills them with the finished
 * product and, when configured, a scrap product. It prices the rows through mcGetCalculationPrice
 * or the product stock info and attaches variant XML from gsGetVariantInfo. gbUpdateStockInEntry
 * edits single rows, gbCheckStockIn validates them, and gbOrderChangeStock turns each nonzero row
 * into a stock session position through glSaveMovement and then assigns reservations. Every read,
 * update and delete of the scratch table filters on the current user, so rows must be created
 * before they can be checked or booked.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Stock.StockVariants;
using dorrador.Sys.Xml;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Calculation.Calculation;
using dorrador.TalsaLor.Stock.StockMain;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Function Class for Management Stockin Process
    /// </summary>
    public class PPSOrderStockFunctions
    {
        #region public static bool gbCreateStockInEntries(ClientInfo oclientinfo, int lPPSOrderID, decimal cQuantity)
        /// <summary>
        /// create StockInEntries
        /// </summary>
        /// <param name="oClientInfo">current UserInformation</param>
        /// <param name="lPPSOrderID">PPSOrderID</param>
        /// <returns>record ok</returns>
        public static bool gbCreateStockInEntries(ClientInfo oclientInfo, int lPPSOrderID, decimal cQuantity)
        {
            // init
            PPSOrder oPPSOrder;
            string sTxt;
            int lTempPPSFinalStockID, lProductID, lWarehouseID, lMainVariantID, lScrapProductID, lScrapVariantID, lScrapWarehouseID;
            string sUnit, sScrapUnit, sVariantInfo;
            decimal cTargetQuantity, cCalcPrice, cScrapPercentage, cScrapQuantity;
            int lAddScrapQuantity;
            // The order is loaded with both flags set before anything is deleted, so a failed load
            // returns false and leaves the user's existing scratch rows for this order untouched.
            oPPSOrder = new PPSOrder();
            cTargetQuantity = 0m;
            try
            {
                // load order
                if (!oPPSOrder.bLoad(oclientInfo, lPPSOrderID, true, true))
                {
                    sTxt = Dictionary.gsTranslate(oclientInfo, "Der Information für den Zugang konnten nicht erzeugt werden (Fehler beim Laden des Auftrags).");
                    oclientInfo.oErrors.bAdd(sTxt);
                    return false;
                }
                // delete Entries
                if (!PPSOrderStockFunctions.mbDeleteStockInEntries(oclientInfo, lPPSOrderID, 0)) return false;
                // target Stock
                lWarehouseID = oPPSOrder.oMember.get_lProp("WarehouseIn", 0);
                // Check subPPSorder
                if (DataMethods.gbDBExists(oclientInfo, "*", "tdPPSOrderPositions", "PPSSubOrderID=" + lPPSOrderID, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    // If any order position names this order as its sub-order, the order is itself
                    // a sub-order. The global property PPSSubOrderWarehouse then replaces the
                    // order's WarehouseIn, but only when it is nonzero, so an unset property keeps
                    // the order's own inbound warehouse.
                    int lSubWarehouseID = PPSOrderFunctions.glGetPPSProperty(oclientInfo, "PPSSubOrderWarehouse");
                    if (lSubWarehouseID != 0) lWarehouseID = lSubWarehouseID;
                }
                // Quantity
                lProductID = oPPSOrder.oMember.get_lProp("ProductID", 0);
                // OrderUnit is the unit cQuantity is expressed in, and it is also the unit stored
                // on the main scratch row, because the nine-argument glAddNewStockInEntry keeps
                // any non-empty unit it is given.
                sUnit = oPPSOrder.oMember.get_sProp("OrderUnit", "");
                lMainVariantID = Convert.ToInt32(oPPSOrder.oMember.get_lProp("VariantID", 0));
                // A ScrapProductID of 0 means no scrap row is written further down. The scrap
                // variant and scrap warehouse only matter when a scrap product is set.
                lScrapProductID = Convert.ToInt32(oPPSOrder.oMember.get_lProp("ScrapProductID", 0));
                lScrapVariantID = Convert.ToInt32(oPPSOrder.oMember.get_lProp("ScrapVariantID", 0));
                // ScrapPercentage is a percent value, for example 10 for ten percent. It is used
                // both to split cQuantity into good and scrap quantity and to size the scrap row.
                cScrapPercentage = Convert.ToDecimal(oPPSOrder.oMember.get_cProp("ScrapPercentage", 0));
                sScrapUnit = oPPSOrder.oMember.get_sProp("ScrapUnit", "");
                lScrapWarehouseID = Convert.ToInt32(oPPSOrder.oMember.get_lProp("ScrapWarehouseID", 0));
                // AddScrapQuantity
                if (cQuantity == 0)
                    cQuantity = Convert.ToDecimal(oPPSOrder.oStates.get_cProp("State3", 0)) - Convert.ToDecimal(oPPSOrder.oStates.get_cProp("State5", 0));
                // A cQuantity of 0 was replaced just above by State3 minus State5 of the order;
                // for example, 100 minus 40 leaves 60 to receive. AddScrapQuantity is read for the
                // order's config. A value of -1 treats cQuantity as the good quantity plus scrap
                // on top; any other value takes the scrap out of cQuantity. Example for the other
                // branch, with 10 percent: 100 gives 90 good units and, later, 10 scrap units.
                lAddScrapQuantity = PPSOrderFunctions.glGetPPSProperty(oclientInfo, "AddScrapQuantity", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""));
                if (lAddScrapQuantity == -1)
                {
                    // Example with 10 percent: cQuantity 110 gives 110 / 110 * 100 = 100 good
                    // units. cQuantity is then reset to 100, so the scrap below becomes 100 * 10 /
                    // 100 = 10, and the two together add up to the 110 passed in. In both branches
                    // cScrapQuantity holds the good quantity at this point, not the scrap.
                    cScrapQuantity = cQuantity / ((decimal)100 + cScrapPercentage) * 100;
                    cQuantity = cScrapQuantity;
                }
                else cScrapQuantity = cQuantity * ((decimal)100 - cScrapPercentage) / 100;
                // convert Unit
                dorrador.TalsaLor.Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oclientInfo, cScrapQuantity, sUnit, lProductID, ref cTargetQuantity);
                // price
                cCalcPrice = mcGetCalculationPrice(oclientInfo, oPPSOrder, cTargetQuantity);
                // VariantInfo
                sVariantInfo = gsGetVariantInfo(oclientInfo, lPPSOrderID, cTargetQuantity);
                // insert
                lTempPPSFinalStockID = glAddNewStockInEntry(oclientInfo, lPPSOrderID, lProductID, lWarehouseID, cTargetQuantity, sUnit, cCalcPrice, lMainVariantID, sVariantInfo);
                // cTargetQuantity is the good quantity after gbConvertToTargetUnit. The
                // calculation price, the variant XML and the scratch row all use it, so the three
                // agree on one quantity. The nine-argument overload returns 0 on any failure after
                // adding its own error. That ends the method before a scrap row is written, while
                // a main row that was already inserted stays.
                if (lTempPPSFinalStockID == 0) return false;
                // insert scrap
                if (lScrapProductID != 0)
                {
                    // The scrap quantity is taken from cQuantity, not from the converted target
                    // quantity, so it does not pass through unit conversion. With 100 units and 10
                    // percent it is 10.
                    cScrapQuantity = cQuantity * cScrapPercentage / 100;
                    // VariantInfo
                    sVariantInfo = gsGetVariantInfo(oclientInfo, lPPSOrderID, cScrapQuantity, true);
                    // insert scrap
                    lTempPPSFinalStockID = glAddNewStockInEntry(oclientInfo, lPPSOrderID, lScrapProductID, lScrapWarehouseID, cScrapQuantity, sScrapUnit, lScrapVariantID, sVariantInfo);
                    // The scrap row goes through the eight-argument overload. That overload prices
                    // it from tdProductStockInfo according to GetStockInTypeAdd instead of the
                    // calculation price, and passes an empty unit on. As a result the scrap
                    // product's base unit is stored rather than ScrapUnit.
                    if (lTempPPSFinalStockID == 0) return false;
                }
                return true;
            }
            catch (System.Exception er)
            {
                // Any exception ends here as false, with the exception message appended to the
                // text before translation. Scratch rows inserted before the failure remain in the
                // table.
                sTxt = Dictionary.gsTranslate(oclientInfo, "unbekannter Fehler bei dem Erzeugen der Lagerzugangsinformationen:" + er.Message);
                oclientInfo.oErrors.bAdd(sTxt);
                return false;
            }
        }
        #endregion
        #region public static bool gbDeleteStockInEntry(ClientInfo oclientinfo, int lPPSOrderID, int lTempPPSFinalStockID)
        /// <summary>
        /// delete StockInEntry
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="lTempPPSFinalStockID"></param>
        public static bool gbDeleteStockInEntry(ClientInfo oclientinfo, int lPPSOrderID, int lTempPPSFinalStockID)
        {
            // init
            try
            {
                // delete
                if (!PPSOrderStockFunctions.mbDeleteStockInEntries(oclientinfo, lPPSOrderID, lTempPPSFinalStockID)) return false;
                // Passing lTempPPSFinalStockID 0 removes all of the current user's scratch rows
                // for the order, not a single row. mbDeleteStockInEntries adds the row filter only
                // for a nonzero ID.
                return true;
            }
            catch (System.Exception er)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Unerwarteter Fehler beim Löschen der Eingangsbuchung:") + er.Message);
                return false;
            }
        }
        #endregion
        #region public static bool gbDeleteStockInEntries(ClientInfo oclientinfo, PPSOrder oPPSOrder)
        /// <summary>
        /// delete StockIn Entries
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="oPPSOrder"></param>
        public static bool gbDeleteStockInEntries(ClientInfo oclientinfo, PPSOrder oPPSOrder)
        {
            // init
            try
            {
                // delete
                if (!PPSOrderStockFunctions.mbDeleteStockInEntries(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), 0)) return false;
                // The order ID is taken from the already loaded oPPSOrder. The row ID 0 clears all
                // of the current user's scratch rows for that order.
                return true;
            }
            catch (System.Exception er)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Unerwarteter Fehler bei Bestätigen der Eingangsbuchungen:")+er.Message);
                return false;
            }
        }
        #endregion
        #region internal static bool gbOrderChangeStock(ClientInfo oClientInfo, PPSOrder oPPSOrder, decimal cQuantity, decimal cQuantityNew)
        /// <summary>
        /// Change quantity
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oPPSOrder"></param>
        /// <param name="cQuantity"></param>
        /// <param name="cQuantityNew"></param>
        /// <returns></returns>
        internal static bool gbOrderChangeStock(ClientInfo oClientInfo, PPSOrder oPPSOrder, decimal cQuantity, decimal cQuantityNew)
        {
            try
            {
                Recordset oRec, oRecReservation;
                int lRet, lPPSOrderID, lStockSessionID;
                lPPSOrderID = oPPSOrder.oMember.get_lProp("PPSOrderID", 0);
                // The order must already have a stock session. When glGetSessionID returns 0,
                // nothing is booked and false comes back, and this method adds no error message of
                // its own.
                lStockSessionID = PPSOrderConfirmStockFunctions.glGetSessionID(oClientInfo, lPPSOrderID);
                if (lStockSessionID == 0) return false;
                // Only the current user's scratch rows for this order are booked. Rows of other
                // users for the same order are left alone.
                oRec = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTempPPSFinalStock", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " and PPSOrderID=" + lPPSOrderID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // Handlers of the before event OrderChangeFinalStock receive the order, both
                // quantities and the scratch recordset, and a false result aborts the booking. A
                // handler may also replace the TempPPSFinalStock property, because the loop reads
                // the recordset back from the object instead of reusing oRec.
                DynamicObject dynamicObject = new DynamicObject();
                dynamicObject.set_Prop("PPSOrder", oPPSOrder);
                dynamicObject.set_Prop("PPSOrderID", lPPSOrderID);
                dynamicObject.set_Prop("StockSessionID", lStockSessionID);
                dynamicObject.set_Prop("Quantity", cQuantity);
                dynamicObject.set_Prop("QuantityNew", cQuantityNew);
                dynamicObject.set_Prop("TempPPSFinalStock", oRec);
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PPSOrder", "OrderChangeFinalStock", DataTypeFunctions.gsCStr(lPPSOrderID), dynamicObject))
                {
                    return false;
                }
                oRec = (Recordset)dynamicObject.get_vntProp("TempPPSFinalStock", null);
                // MoveFirst rewinds the recordset, so rows are read from the start even if a
                // handler moved the cursor.
                oRec.MoveFirst();
                while (!oRec.EOF)
                {
                    // Rows with quantity 0 are skipped entirely: they get no movement and no
                    // reservation handling.
                    if (oRec.get_Item("Quantity").cValue != 0m)
                    {
                        // When UseJournal is -1 and the row is the order's own product, the price
                        // is calculated for cQuantityNew. Every other row keeps the price stored
                        // on the scratch row. If the calculated price is 0 or less, cQuantity is
                        // not positive, or the row's MainVariantID differs from the order's
                        // variant, the calculated price is used unchanged without netting.
                        int lUseJournal = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "UseJournal", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""));
                        decimal cPrice = default(decimal);
                        if (lUseJournal == -1 && oRec.get_Item("ProductID").lValue == oPPSOrder.oMember.get_lProp("ProductID", 0))
                        {
                            cPrice = PPSOrderStockFunctions.mcGetCalculationPrice(oClientInfo, oPPSOrder, cQuantityNew);
                            if (cPrice > 0 && cQuantity > 0 && oRec.get_Item("MainVariantID").lValue == oPPSOrder.oMember.get_lProp("VariantID", 0))
                            {
                                int lInProductID = oRec.get_Item("ProductID").lValue;
                                string sInUnit = oRec.get_Item("Unit").sValue;
                                string sOutUnit = oPPSOrder.oMember.get_sProp("OrderUnit", "");
                                decimal cSum = 0.0m;
                                // Sums Quantity times Price of all stock session positions already
                                // booked against this order for the row's product, one sum per
                                // unit. This lets value received earlier be taken out of the price
                                // of the new receipt.
                                Recordset orecSumme = DataMethods.grsGetDBRecordset(oClientInfo, 
                                                                                        "Unit, SUM(Quantity*Price) AS PriceSumme", 
                                                                                        "tdStockSessionPos", 
                                                                                        "ReferenceEntity='PPSOrders' AND ReferenceInfo=" 
                                                                                            + lPPSOrderID.ToString().gs2Sql() 
                                                                                            + " AND ProductID=" + lInProductID, 
                                                                                        "Unit", 
                                                                                        "", 
                                                                                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                while (!orecSumme.EOF)
                                {
                                    decimal cPriceSumme = orecSumme.get_Item("PriceSumme").cValue;

                                    // price unit conversion, if needed
                                    string sPriceSummeUnit = orecSumme.get_Item("Unit").sValue;
                                    // A sum in a unit other than the order unit is converted into
                                    // the order unit. If gbConvertUnitToUnit fails, the
                                    // unconverted sum is added as it is.
                                    if (sPriceSummeUnit != sOutUnit)
                                    {
                                        decimal cNewPriceSumme = 0m;
                                        if (dorrador.TalsaLor.Base.ProductUnits.ProductUnit.gbConvertUnitToUnit(oClientInfo, cPriceSumme, sPriceSummeUnit, lInProductID, ref cNewPriceSumme, null, sOutUnit))
                                        {
                                            cPriceSumme = cNewPriceSumme;
                                        }
                                    }

                                    cSum += cPriceSumme;
                                    orecSumme.MoveNext();
                                }
                                // When cSum is 0 or less, no value is treated as booked yet and
                                // the calculated price stays.
                                if (cSum > 0m)
                                {
                                    // Example: cQuantityNew 10, calculated price 5 and 30 already
                                    // booked give 10 * 5 - 30 = 20; with cQuantity 4 the row is
                                    // priced at 20 / 4 = 5. A result within 0.01 of zero becomes
                                    // 0, and a negative result is dropped so the calculated price
                                    // stays.
                                    decimal cNewPrice = (cQuantityNew * cPrice - cSum) / cQuantity;
                                    if (Math.Abs(cNewPrice) < 0.01m)
                                    {
                                        cNewPrice = 0.0m;
                                    }
                                    if (cNewPrice >= 0m)
                                    {
                                        cPrice = cNewPrice;
                                    }
                                }
                            }
                        }
                        else
                        {
                            cPrice = oRec.get_Item("Price").cValue;
                        }
                        // glSaveMovement returns the new stock session position ID, or 0 when
                        // saving fails. On failure the product number is looked up for the message
                        // and the loop stops. Movements already saved for earlier rows stay in
                        // place.
                        lRet = glSaveMovement(oClientInfo, lStockSessionID, lPPSOrderID, oRec.get_Item("ProductID").lValue, oRec.get_Item("VariantInfo").sValue, oRec.get_Item("WarehouseID").lValue, oRec.get_Item("Quantity").cValue, oRec.get_Item("Unit").sValue, cPrice);
                        if (lRet == 0)
                        {
                            string sErr = "Fehler bei Fertigartikel $1";
                            sErr = Dictionary.gsTranslate(oClientInfo, sErr);
                            sErr = StringFunctions.Replace(sErr, "$1", DataMethods.gsGetDBValue(oClientInfo, "ProductNumber", "tdProducts", "ProductID=" + oRec.get_Item("ProductID").lValue, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient), true);
                            oClientInfo.oErrors.bAdd(sErr);
                            return false;
                        }
                        // Reservation handling only follows for the row that matches the order's
                        // own product and variant. Scrap rows and other products are booked
                        // without it.
                        if (oRec.get_Item("ProductID").lValue == oPPSOrder.oMember.get_lProp("ProductID", 0) && oRec.get_Item("MainVariantID").lValue == oPPSOrder.oMember.get_lProp("VariantID", 0))
                        {
                            // When AutoAssignmentProducts is -1 and the order is a sub-order
                            // (ParentPPSOrderID is nonzero), the received quantity goes to
                            // reservations of the parent order position that carries this order as
                            // its sub-order. Those reservations are found through
                            // RelReferenceEntityID 11100.
                            if (PPSOrderFunctions.glGetPPSProperty(oClientInfo, "AutoAssignmentProducts", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", "")) == -1 && oPPSOrder.oMember.get_lProp("ParentPPSOrderID", 0) != 0)
                            {
                                int lOrderPosID = DataMethods.glGetDBValue(oClientInfo, "PPSOrderPosID", "tdPPSOrderPositions", "PPSSubOrderID=" + oPPSOrder.oMember.get_lProp("PPSOrderID", 0), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                oRecReservation = DataMethods.grsGetDBRecordset(oClientInfo, "ReservationPosID", "tdStockReservationPositions", "RelReferenceEntityID=11100 and RelReferenceID=" + lOrderPosID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                // cQuantityAvailable starts at the row's quantity. It shrinks by
                                // what each gbAssignReservation call actually assigned, measured
                                // as the assigned sum after the call minus the sum before it.
                                // Example: 10 available, 2 assigned before and 8 after leave 10 +
                                // 2 - 8 = 4 for the next reservation position. Positions reached
                                // once nothing is left are skipped.
                                decimal cQuantityAvailable = oRec.get_Item("Quantity").cValue;
                                int lReservationPosID;
                                while (!oRecReservation.EOF)
                                {
                                    lReservationPosID = oRecReservation.get_Item("ReservationPosID").lValue;
                                    if (cQuantityAvailable > 0)
                                    {
                                        decimal cReservedBefore = DataMethods.gcGetDBValue(oClientInfo, "sum(tdStockReservationAssignStocks.BaseQuantity-tdStockReservationAssignStocks.QuantityRemoved) as Assigned ", "tdStockReservationPosAssignments  LEFT JOIN tdStockReservationAssignStocks on tdStockReservationAssignStocks.ReservationPosAssignID = tdStockReservationPosAssignments.ReservationPosAssignID", "ReservationPosID=" + lReservationPosID, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                        // assign
                                        if (!dorrador.TalsaLor.Stock.StockReservation.ReservationFunctions.gbAssignReservation(oClientInfo, lReservationPosID, oRec.get_Item("WarehouseID").lValue, oRec.get_Item("MainVariantID").lValue, oRec.get_Item("VariantInfo").sValue, cQuantityAvailable, false, true))
                                        {
                                            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beí der Zuordnung der Reservierungposition"));
                                            return false;
                                        }
                                        decimal cReservedAfter = DataMethods.gcGetDBValue(oClientInfo, "sum(tdStockReservationAssignStocks.BaseQuantity-tdStockReservationAssignStocks.QuantityRemoved) as Assigned ", "tdStockReservationPosAssignments  LEFT JOIN tdStockReservationAssignStocks on tdStockReservationAssignStocks.ReservationPosAssignID = tdStockReservationPosAssignments.ReservationPosAssignID", "ReservationPosID=" + lReservationPosID, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                        // After each assignment, the planning rows of type 6 for
                                        // the parent position are updated with the reservation
                                        // position ID and its new assigned total.
                                        DataMethods2.glDBUpdate(oClientInfo, "tdProductPlanning", "ReservationPosID=" + lReservationPosID + ",AssignedQuantity=" + DataTypeFunctions.Str(cReservedAfter), "PlanningType=6 AND OrderPosID=" + lOrderPosID);
                                        cQuantityAvailable = cQuantityAvailable + cReservedBefore - cReservedAfter;
                                    }
                                    oRecReservation.MoveNext();
                                }
                                // Quantity still left after all existing reservations gets a new
                                // reservation position on the parent order position. For that, the
                                // parent position and the parent order are loaded, and the new
                                // position is assigned through the gbAssignReservation overload
                                // without a quantity argument.
                                if (cQuantityAvailable > 0)
                                {
                                    // search for order pos
                                    PPSOrderPos oOrderPos = new PPSOrderPos();
                                    PPSOrder oOrder = new PPSOrder();
                                    if (!oOrderPos.bLoad(oClientInfo, lOrderPosID, true))
                                    {
                                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beí dem Laden der Hauptauftragposition"));
                                        return false;
                                    }
                                    if (!oOrder.bLoad(oClientInfo, oOrderPos.oMember.get_lProp("PPSOrderID", 0), true, true))
                                    {
                                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beí dem Laden des Hauptauftrages"));
                                        return false;
                                    }

                                    lReservationPosID = PPSOrderPosReservationFunctions.glAddReservationPosition(oClientInfo, oOrder, oOrderPos, cQuantityAvailable, 0);
                                    if (lReservationPosID == 0)
                                    {
                                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beí der Erzeugung der Reservierungposition"));
                                        return false;
                                    }
                                    // assign
                                    if (!dorrador.TalsaLor.Stock.StockReservation.ReservationFunctions.gbAssignReservation(oClientInfo, lReservationPosID, oRec.get_Item("WarehouseID").lValue, oRec.get_Item("MainVariantID").lValue, oRec.get_Item("VariantInfo").sValue))
                                    {
                                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beí der Zuordnung der Reservierungposition"));
                                        return false;
                                    }

                                }
                            }
                            else if (PPSOrderFunctions.glGetPPSProperty(oClientInfo, "UseAutoReservationSalesOrderAssignment", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", "")) != 0
                                    && oPPSOrder.oMember.get_lProp("ParentPPSOrderID", 0) == 0
                                    && oPPSOrder.oMember.get_lProp("SalesOrderPosID", 0) != 0)
                            {
                                // For a top-level order linked to a sales order position, with
                                // UseAutoReservationSalesOrderAssignment nonzero, the same
                                // assign-and-shrink loop runs over the reservations of the sales
                                // order's main position (RelReferenceEntityID 3150). In this
                                // branch no planning rows are updated, and leftover quantity gets
                                // no new reservation.
                                int lReservationRelRecordID = DataMethods.glGetDBValue(oClientInfo, "MainPosID", "tdSalesOrderPos", "OrderPosID=" + oPPSOrder.oMember.get_lProp("SalesOrderPosID", 0), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                oRecReservation = DataMethods.grsGetDBRecordset(oClientInfo, "ReservationPosID", "tdStockReservationPositions", "RelReferenceEntityID=3150 and RelReferenceID=" + lReservationRelRecordID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                decimal cQuantityAvailable = oRec.get_Item("Quantity").cValue;
                                while (!oRecReservation.EOF)
                                {
                                    int lReservationPosID = oRecReservation.get_Item("ReservationPosID").lValue;
                                    if (cQuantityAvailable > 0)
                                    {
                                        decimal cReservedBefore = DataMethods.gcGetDBValue(oClientInfo, "sum(tdStockReservationAssignStocks.BaseQuantity-tdStockReservationAssignStocks.QuantityRemoved) as Assigned ", "tdStockReservationPosAssignments  LEFT JOIN tdStockReservationAssignStocks on tdStockReservationAssignStocks.ReservationPosAssignID = tdStockReservationPosAssignments.ReservationPosAssignID", "ReservationPosID=" + lReservationPosID, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                        // assign
                                        if (!dorrador.TalsaLor.Stock.StockReservation.ReservationFunctions.gbAssignReservation(oClientInfo, lReservationPosID, oRec.get_Item("WarehouseID").lValue, oRec.get_Item("MainVariantID").lValue, oRec.get_Item("VariantInfo").sValue, cQuantityAvailable, false, true))
                                        {
                                            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beí der Zuordnung der Reservierungposition"));
                                            return false;
                                        }
                                        decimal cReservedAfter = DataMethods.gcGetDBValue(oClientInfo, "sum(tdStockReservationAssignStocks.BaseQuantity-tdStockReservationAssignStocks.QuantityRemoved) as Assigned ", "tdStockReservationPosAssignments  LEFT JOIN tdStockReservationAssignStocks on tdStockReservationAssignStocks.ReservationPosAssignID = tdStockReservationPosAssignments.ReservationPosAssignID", "ReservationPosID=" + lReservationPosID, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                        cQuantityAvailable = cQuantityAvailable + cReservedBefore - cReservedAfter;
                                    }
                                    oRecReservation.MoveNext();
                                }
                            }
                        }
                    }
                    oRec.MoveNext();
                }
                return true;
            }
            catch
            {
                // Any exception ends the booking with false and adds no error message. Positions
                // already saved remain.
                return false;
            }
        }
        #endregion
        #region public static int glSaveMovement(ClientInfo oclientinfo, int lStockSessionID, int lPPSOrderID, int lProductID, string sVariantInfo, int lWarehouseID, decimal cQuantity, string sUnit, decimal cPrice)
        /// <summary>
        /// Writes one stock-in position straight into the given stock session and returns its
        /// PosID, or 0 when bSavePositionDirect fails. The position is referenced as
        /// ReferenceEntity PPSOrders with the order ID in ReferenceInfo. The price netting in
        /// gbOrderChangeStock and the serial number queries in this class search on that reference.
        /// </summary>
        public static int glSaveMovement(ClientInfo oclientinfo, int lStockSessionID, int lPPSOrderID, int lProductID, string sVariantInfo, int lWarehouseID, decimal cQuantity, string sUnit, decimal cPrice)
        {
            StockSessionPos oNewPosition;
            QueryParams oQueryParams;
            int lRet;

            oNewPosition = new StockSessionPos();
            oQueryParams = new QueryParams();
            oQueryParams.AddParam("PPSOrderID", lPPSOrderID);

            oNewPosition.oProperties.set_Prop("SessionID", lStockSessionID);
            oNewPosition.oProperties.set_Prop("DivisionNr", oclientinfo.oClientProperties.lDivisionNr);
            oNewPosition.oProperties.set_Prop("ProductID", lProductID);
            oNewPosition.oProperties.set_Prop("TargetWarehouseID", lWarehouseID);
            oNewPosition.oProperties.set_Prop("Quantity", cQuantity);
            oNewPosition.oProperties.set_Prop("Unit", sUnit);
            // The scrap add movement type is used only when the product equals the order's
            // ScrapProductID. The finished product and any other product get the normal add type.
            if (DataMethods.glGetDBValuePQ(oclientinfo, "ScrapProductID", "tdPPSOrders", "PPSOrderID=@PPSOrderID", oQueryParams, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient) == lProductID)
            {
                oNewPosition.oProperties.set_Prop("MovementType", PPSOrderFunctions.glGetStockMovementTypeAddScrap(oclientinfo));
            }
            else
            {
                oNewPosition.oProperties.set_Prop("MovementType", PPSOrderFunctions.glGetStockMovementTypeAdd(oclientinfo));

            }
            // The edit date and the movement date are both the local time of the machine running
            // this code.
            oNewPosition.oProperties.set_Prop("EditDate", DateTime.Now);
            oNewPosition.oProperties.set_Prop("MovementDate", DateTime.Now);
            oNewPosition.oProperties.set_Prop("ReferenceInfo", lPPSOrderID);
            oNewPosition.oProperties.set_Prop("ReferenceEntity", "PPSOrders");
            oNewPosition.oProperties.set_Prop("Price", cPrice);
            oNewPosition.oProperties.set_Prop("PosState", 0);
            oNewPosition.oProperties.set_Prop("ProductInfo", sVariantInfo);
            if (!oNewPosition.bSavePositionDirect(oclientinfo, lStockSessionID, dorrador.TalsaLor.Stock.StockMovement.PublicEnums.wfEnumStockProcessModes.ModeStockIn)) return 0;
            lRet = oNewPosition.oProperties.get_lProp("PosID", 0);
            return lRet;
        }
        #endregion
        #region public static int glAddNewStockInEntry(ClientInfo oClientInfo, int lPPSOrderID, int lProductID, string sVariantInfo)
        /// <summary>
        /// Add a new StockIn entry
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <returns></returns>

        public static int glAddNewStockInEntry(ClientInfo oClientInfo, int lPPSOrderID, int lProductID, string sVariantInfo)
        {
            //Init
            string sField = "";
            int lDivisionNr = 0;
            Recordset orec;
            string sWhere;
            int lWarehouse = 0;
            string sUnit = "";
            XmlDocument oDoc = new XmlDocument();
            XmlNode oNode;
            decimal cQuantity = 0;
            int lVid = 0;

            // Who is Division
            orec = DataMethods.grsGetDBRecordset(oClientInfo, "DivisionDependency,BaseUnit", "tdProducts", "ProductID=" + lProductID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // If the product is missing from tdProducts, the division dependency stays 0 and the
            // base unit stays empty.
            if (!orec.EOF)
            {
                lDivisionNr = orec.get_Item("DivisionDependency").lValue;
                sUnit = orec.get_Item("BaseUnit").sValue;
            }

            // Prepare Where
            sWhere = "ProductID=" + lProductID;
            // DivisionDependency -1 selects the tdProductStockInfo row of the client's current
            // division. Any other value selects the row for division 0.
            if (lDivisionNr == -1)
                sWhere = sWhere + " and DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr;
            else
                sWhere = sWhere + " and DivisionNr=0";

            // Which Price
            int lStockInType = DataMethods.glGetDBValue(oClientInfo, "PPSOrderConfigID", "tdPPSOrders", "PPSOrderID=" + lPPSOrderID, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The order's PPSOrderConfigID is read first and then replaced by the
            // GetStockInTypeAdd setting for that config. The resulting number picks which price
            // column the query below names.
            lStockInType = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "GetStockInTypeAdd", 0, lStockInType);
            switch (lStockInType)
            {
                case 0: // by Valuationprice
                    sField = "ValuationPrice";
                    break;
                case 2: // by AverageStockPrice
                    sField = "AverageStockPrice";
                    break;
                case 3: // by LastPurchasePrice
                    sField = "LastPurchasePrice";
                    break;
                case 4: // by AveragePurchasePrice
                    sField = "AveragePurchasePrice";
                    break;
                case 1: // by MeanPurchasePrice
                    sField = "MeanPurchasePrice";
                    break;
                case 5: // by CalcPurchasePrice
                    sField = "CalcPurchasePrice";
                    break;
                case 8: // by CalcPurchasePrice2
                    sField = "CalcPurchasePrice2";
                    break;
                case 6: // by LastManufacturingPrice
                    sField = "LastManufacturingPrice";
                    break;
                case 7: // by AverageManufacturingPrice
                    sField = "AverageManufacturingPrice";
                    break;
            }
            // Daten auslesen
            orec = DataMethods.grsGetDBRecordset(oClientInfo, 
                                                    "ManufacturingWarehouseIn," + sField + " as Price", 
                                                    "tdProductStockInfo", 
                                                    sWhere, 
                                                    "", 
                                                    "", 
                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // Only the inbound manufacturing warehouse of this query is used here. The price is
            // looked up again by the eight-argument overload called at the end. Without a stock
            // info row the warehouse stays 0.
            if (!orec.EOF)
                lWarehouse = orec.get_Item("ManufacturingWarehouseIn").lValue;

            // VariantInfo XML that contains a Configs element is cut down to that element. Its
            // QuantitySelected and MainVariantID then become the entry's quantity and variant.
            // Without that element, quantity and variant stay 0 and the string is passed on
            // unchanged. A parsing error is swallowed, keeping whatever was read before it.
            if (sVariantInfo.bIsNotNullOrEmpty())
            {
                try
                {
                    oDoc.loadXML(sVariantInfo);
                    oNode = oDoc.selectSingleNode("//*/Configs");
                    if (oNode != null)
                    {
                        sVariantInfo = oNode.xml;
                        cQuantity = DataTypeFunctions.gcCCur(oNode.selectSingleNode("//*/QuantitySelected").text);
                        lVid = DataTypeFunctions.glCInt(oNode.selectSingleNode("//*/MainVariantID").text);
                    }
                }
                catch
                {
                }
            }

            // An empty unit is passed on, so the row stores the product's base unit.
            return glAddNewStockInEntry(oClientInfo, lPPSOrderID, lProductID, lWarehouse, cQuantity, "", lVid, sVariantInfo);
        }
        #endregion
        #region public static int glAddNewStockInEntry(ClientInfo oClientInfo, int lPPSOrderID, int lProductID, int lWarehouseID, decimal cQuantity, string sUnit, int lMainVariantID, string sVariantInfo)
        /// <summary>
        /// Add a new StockIn entry with the configured price
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <returns></returns>

        public static int glAddNewStockInEntry(ClientInfo oClientInfo, int lPPSOrderID, int lProductID, int lWarehouseID, decimal cQuantity, string sUnit, int lMainVariantID, string sVariantInfo)
        {
            //Init
            string sField = "";
            int lDivisionNr = 0, lStockInType, lUseVariantValuationAdd;
            Recordset orec;
            string sWhere;
            decimal cPrice = 0;

            // Order config
            int lPPSOrderConfigID = DataMethods.glGetDBValue(oClientInfo, "PPSOrderConfigID", "tdPPSOrders", "PPSOrderID=" + lPPSOrderID, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // Which Price
            lStockInType = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "GetStockInTypeAdd", 0, lPPSOrderConfigID);

            // Which Variant Price
            lUseVariantValuationAdd = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "UseVariantValuationAdd", 0, lPPSOrderConfigID);

            // Who is Division
            orec = DataMethods.grsGetDBRecordset(oClientInfo, "DivisionDependency,BaseUnit", "tdProducts", "ProductID=" + lProductID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The product's base unit is read into sUnit here, but the unit the caller passed does
            // not reach the scratch table. The call at the end passes an empty unit, and the
            // nine-argument overload then stores the base unit.
            if (!orec.EOF)
            {
                lDivisionNr = orec.get_Item("DivisionDependency").lValue;
                sUnit = orec.get_Item("BaseUnit").sValue;
            }

            // Prepare Where
            sWhere = "ProductID=" + lProductID;
            // This division rule matches the four-argument overload: -1 uses the client's
            // division, anything else division 0. glGetWarehouseIn instead treats every nonzero
            // value as dependent on the division.
            if (lDivisionNr == -1)
                sWhere = sWhere + " and DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr;
            else
                sWhere = sWhere + " and DivisionNr=0";

            switch (lStockInType)
            {
                case 0: // by ValuationPrice
                    sField = "ValuationPrice";
                    break;
                case 2: // by AverageStockPrice
                    sField = "AverageStockPrice";
                    break;
                case 3: // by LastPurchasePrice
                    sField = "LastPurchasePrice";
                    break;
                case 4: // by AveragePurchasePrice
                    sField = "AveragePurchasePrice";
                    break;
                case 1: // by MeanPurchasePrice
                    sField = "MeanPurchasePrice";
                    break;
                case 5: // by CalcPurchasePrice
                    sField = "CalcPurchasePrice";
                    break;
                case 8: // by CalcPurchasePrice2
                    sField = "CalcPurchasePrice2";
                    break;
                case 6: // by LastManufacturingPrice
                    sField = "LastManufacturingPrice";
                    break;
                case 7: // by AverageManufacturingPrice
                    sField = "AverageManufacturingPrice";
                    break;
            }
            // Daten auslesen
            orec = DataMethods.grsGetDBRecordset(oClientInfo, 
                                                    "ManufacturingWarehouseIn," + sField + " as Price", 
                                                    "tdProductStockInfo", 
                                                    sWhere, 
                                                    "", 
                                                    "", 
                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // When no stock info row matches, the price stays 0 and the entry is still created.
            if (!orec.EOF)
                cPrice = orec.get_Item("Price").cValue;

            return glAddNewStockInEntry(oClientInfo, lPPSOrderID, lProductID, lWarehouseID, cQuantity, "", cPrice, lMainVariantID, sVariantInfo);
        }
        #endregion
        #region public static int glAddNewStockInEntry(ClientInfo oClientInfo, int lPPSOrderID, int lProductID, int lWarehouseID, decimal cQuantity, string sUnit, decimal cPrice, int lMainVariantID, string sVariantInfo)
        /// <summary>
        /// Add a new StockIn entry
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <returns></returns>
        public static int glAddNewStockInEntry(ClientInfo oClientInfo, int lPPSOrderID, int lProductID, int lWarehouseID, decimal cQuantity, string sUnit, decimal cPrice, int lMainVariantID, string sVariantInfo)
        {
            // Init
            int lTempPPSFinalStockID;
            string sSql;
            DynamicObject oRet = new DynamicObject();
            string sErr = "";
            try
            {
                // check
                if (lPPSOrderID == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Artikelposition wurde kein Produktionsauftrag übergeben."));
                    return 0;
                }
                if (lProductID == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Artikelposition wurde kein Artikel übergeben."));
                    return 0;
                }

                // events
                oRet.set_Prop("PPSOrderID", lPPSOrderID);
                oRet.set_Prop("ProductID", lProductID);
                oRet.set_Prop("WarehouseID", lWarehouseID);
                oRet.set_Prop("Quantity", cQuantity);
                oRet.set_Prop("Unit", sUnit);
                oRet.set_Prop("Price", cPrice);
                oRet.set_Prop("MainVariantID", lMainVariantID);
                oRet.set_Prop("VariantInfo", sVariantInfo);
                // Handlers of the before event receive all entry values. VariantInfo and Price are
                // read back only when a handler sets Reload to true; any other change to the
                // object is not used.
                if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PPSOrderStockFunctions", "AddNewStockInEntry", lPPSOrderID + ";" + lProductID, oRet, ref sErr))
                {
                }
                // $ReloadInfo
                if (oRet.get_bProp("Reload", false))
                {
                    sVariantInfo = oRet.get_sProp("VariantInfo", "");
                    cPrice = oRet.get_cProp("Price", 0);
                }


                // Insert-Statement
                if (sUnit.bIsNullOrEmpty())
                    sUnit = DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lProductID, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // A fresh ID is drawn before the insert. It is returned to the caller and,
                // together with UserInitials, is the key used by the update, check and delete
                // methods.
                lTempPPSFinalStockID = RecordID.glGetNextRecordID(oClientInfo, "tsTempPPSFinalStock");
                sSql = "INSERT tsTempPPSFinalStock(UserInitials,TempPPSFinalStockID,PPSOrderID,ProductID,WarehouseID,Quantity,Unit,Price,MainVariantID) VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$)";
                // The placeholders are replaced one by one. Text values go through gsStr2Sql and
                // decimals through DataTypeFunctions.Str, while integers are inserted as they are.
                sSql = StringFunctions.Replace(sSql, "$1$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), true);
                sSql = StringFunctions.Replace(sSql, "$2$", lTempPPSFinalStockID, true);
                sSql = StringFunctions.Replace(sSql, "$3$", lPPSOrderID, true);
                sSql = StringFunctions.Replace(sSql, "$4$", lProductID, true);
                sSql = StringFunctions.Replace(sSql, "$5$", lWarehouseID, true);
                sSql = StringFunctions.Replace(sSql, "$6$", DataTypeFunctions.Str(cQuantity), true);
                sSql = StringFunctions.Replace(sSql, "$7$", DataTools.gsStr2Sql(sUnit), true);
                sSql = StringFunctions.Replace(sSql, "$8$", DataTypeFunctions.Str(cPrice), true);
                sSql = StringFunctions.Replace(sSql, "$9$", lMainVariantID, true);
                DataMethods2.glDBExecute(oClientInfo, sSql);

                // VariantInfo is written in a separate memo update after the insert, keyed by user
                // and the new entry ID rather than by order.
                DataMethods2.gbUpdateMemo(oClientInfo, "tsTempPPSFinalStock", "VariantInfo", sVariantInfo, "UserInitials="+ DataTools.gsStr2Sql( oClientInfo.oClientProperties.sCurrentUser) +" and TempPPSFinalStockID=" + lTempPPSFinalStockID);

                
                // A fresh object carries only the new ID, order and product to the after event. If
                // a handler rejects it, its error text is added and 0 is returned, although the
                // row has already been inserted.
                oRet = new DynamicObject();
                sErr = "";
                oRet.set_Prop("TempPPSFinalStockID", lTempPPSFinalStockID);
                oRet.set_Prop("PPSOrderID", lPPSOrderID);
                oRet.set_Prop("ProductID", lProductID);
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "PPSOrderStockFunctions", "AddNewStockInEntry", DataTypeFunctions.gsCStr(lTempPPSFinalStockID), oRet, ref sErr))
                {
                    oClientInfo.oErrors.bAdd(sErr);
                    return (0);
                }


                return lTempPPSFinalStockID;


            }
            catch (System.Exception er)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Artikelposition ist ein unbekannter Fehler aufgeteten:") + er.Message);
                return 0;
            }
        }
        #endregion
        #region public static bool gbUpdateStockInEntry(ClientInfo oClientInfo, int lPPSOrderID, int lTempPPSFinalStockID,string sFieldName, string sFieldValue)
        /// <summary>
        /// Update StockIn entry in temporary table
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="lTempPPSFinalStockID"></param>
        /// <param name="sFieldName"></param>
        /// <param name="sFieldValue"></param>
        /// <returns></returns>
        public static bool gbUpdateStockInEntry(ClientInfo oClientInfo, int lPPSOrderID, int lTempPPSFinalStockID, string sFieldName, string sFieldValue)
        {
            // Init
            string sUpdate = "";
            string sWhere;
            decimal cPrice = 0;
            Recordset oRecord;
            XmlDocument oDocument = new XmlDocument();
            XmlNode oVariantsNode;
            string sVariantInfo = "";
            try
            {
                if (lTempPPSFinalStockID == 0)
                {
                    // find lTempPPSFinalStockID
                    sWhere = "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " and PPSOrderID=" + lPPSOrderID;
                    // With ID 0, the entry is looked up by user and order. This lookup is only
                    // unambiguous when the user has a single scratch row for the order; with a
                    // scrap row present, callers need the explicit ID.
                    lTempPPSFinalStockID = DataMethods.glGetDBValue(oClientInfo, "TempPPSFinalStockID", "tsTempPPSFinalStock", sWhere, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (lTempPPSFinalStockID == 0)
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es wurde keine Position für die Variantenaufteilung gefunden."));
                        return false;
                    }
                }

                // Init
                sWhere = "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " and TempPPSFinalStockID=" + lTempPPSFinalStockID;

                // Action
                switch (sFieldName)
                {
                    // sFieldName must be Quantity, WarehouseID, Price, Unit or VariantInfo; any
                    // other name leaves sUpdate empty and fails below. Values arrive as strings
                    // and are converted with gcCCur or glCInt before being formatted into the
                    // update.
                    case "Quantity":
                        sUpdate = "Quantity=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(sFieldValue));
                        break;
                    case "WarehouseID":
                        sUpdate = "WarehouseID=" + DataTypeFunctions.glCInt(sFieldValue);
                        break;
                    case "Price":
                        sUpdate = "Price=" + DataTypeFunctions.Str(DataTypeFunctions.gcCCur(sFieldValue));
                        break;
                    case "Unit":
                        sUpdate = "Unit=" + DataTools.gsStr2Sql(sFieldValue);
                        break;
                    case "VariantInfo":
                        // first check quantity
                        if (sFieldValue.bIsNotNullOrEmpty())
                        {
                            try
                            {
                                oDocument.loadXML(sFieldValue);
                                oVariantsNode = oDocument.selectSingleNode("//*/Configs");
                                if (oVariantsNode != null)
                                {
                                    sVariantInfo = oVariantsNode.xml;
                                    cPrice = DataTypeFunctions.gcCCur(oVariantsNode.selectSingleNode("//*/QuantitySelected").text);
                                }
                            }
                            catch
                            {
                            }
                        }
                        if (cPrice != DataMethods.gcGetDBValue(oClientInfo, "Quantity", "tsTempPPSFinalStock", sWhere, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                        {
                            oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Variantendefinition ist nicht vollständig"));
                            return false;
                        }

                        // now update
                        if (!DataMethods2.gbUpdateMemo(oClientInfo, "tsTempPPSFinalStock", "VariantInfo", sVariantInfo, sWhere))
                            return false;
                        // The row's quantity is set to the selected quantity, which the check
                        // above has just shown to equal the stored one.
                        sUpdate = "Quantity=" + DataTypeFunctions.Str(cPrice);
                        break;
                }

                // Check Action
                if (sUpdate.bIsNullOrEmpty())
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es wurde kein gültiges Feld für die Änderung der Artikelposition angegeben."));
                    return false;
                }

                // update
                if (DataMethods2.glDBUpdate(oClientInfo, "tsTempPPSFinalStock", sUpdate, sWhere) > 0)
                    return true;

                // show need action error
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es wurde keine Artikelposition geändert"));
                return false;
            }
            catch (System.Exception er)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "unbekannter Fehler beim Ändern einer Artikelposition:") + er.Message);
                return false;
            }
        }
        #endregion
        #region Check Stock In
        /// <summary>
        /// Check gbCheckStockIn
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <returns></returns>
        public static bool gbCheckStockIn(ClientInfo oClientInfo, int lPPSOrderID)
        {
            // init
            return gbCheckStockIn(oClientInfo, lPPSOrderID, 0);
        }
        #endregion
        #region Check Stock In
        /// <summary>
        /// Check gbCheckStockIn
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="lTempPPSFinalStockID"></param>
        /// <returns></returns>
        public static bool gbCheckStockIn(ClientInfo oclientinfo, int lPPSOrderID, int lTempPPSFinalStockID)
        {
            // Duplicate serial numbers are checked by default; only the four-argument overload can
            // ask to skip that check.
            return gbCheckStockIn(oclientinfo, lPPSOrderID, lTempPPSFinalStockID, false);
        }

        /// <param name="bNotCheckSerialNumber">kein Check der Seriennummern</param>
        public static bool gbCheckStockIn(ClientInfo oclientinfo, int lPPSOrderID, int lTempPPSFinalStockID, bool bNotCheckSerialNumber)
        {
            // Init
            XmlDocument oDoc = new XmlDocument();
            string sWhere;
            Recordset oRec;
            bool lHasVariants = false, lHasIdentGrp = false;
            decimal cQuant;
            VariantInfo oVar;
            string sError = "";
            try
            {
                // Select
                sWhere = "UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser);
                // Without a row ID, all of the user's rows for the order are checked; a positive
                // ID narrows the check to that one row.
                if (lTempPPSFinalStockID > 0)
                    sWhere = DataTools.gsClauseAnd(sWhere, "TempPPSFinalStockID=" + lTempPPSFinalStockID);
                sWhere = DataTools.gsClauseAnd(sWhere, "PPSOrderID=" + lPPSOrderID);
                oRec = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tsTempPPSFinalStock", sWhere, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // Checks stop at the first failing row with a single translated error. An order
                // with no scratch rows passes.
                while (!oRec.EOF)
                {
                    // check warehouse
                    if (oRec.get_Item("WarehouseID").lValue == 0)
                    {
                        oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Es wurde nicht bei allen Artikeln ein Zugangslager hinterlegt."));
                        return false;
                    }

                    // check Varian info && SerialNumber
                    StockProductInfo.gbGetVariantInfo(oclientinfo, oRec.get_Item("ProductID").lValue, ref lHasVariants, ref lHasIdentGrp);
                    // Products with variants or serial numbers need VariantInfo XML that loads,
                    // with a QuantitySelected at least as large as the row's quantity. More
                    // selected than booked passes; fewer fails. Products with neither skip these
                    // checks.
                    if (lHasVariants || lHasIdentGrp)
                    {
                        if (string.IsNullOrEmpty(oRec.get_Item("VariantInfo").sValue))
                        {
                            oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Variantendefinitionen sind nicht hinterlegt"));
                            return false;
                        }
                        if (!oDoc.loadXML(oRec.get_Item("VariantInfo").sValue))
                        {
                            oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Variantendefinitionen konnten nicht geladen werden"));
                            return false;
                        }
                        // Quantity
                        cQuant = DataTypeFunctions.gcCCur(oDoc.selectSingleNode("//QuantitySelected").text);
                        if (cQuant < oRec.get_Item("Quantity").cValue)
                        {
                            oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Variantenmenge stimmt nicht mit Buchungsmenge überein"));
                            return false;
                        }
                        if (lHasIdentGrp)
                        {
                            oVar = new VariantInfo();
                            if (!oVar.bSetXml(oRec.get_Item("VariantInfo").sValue, true))
                            {
                                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Seriennummerdefinitionen konnten nicht geladen werden"));
                                return false;
                            }

                            // search for double Serial Numbers
                            if (bNotCheckSerialNumber)
                                bNotCheckSerialNumber = dorrador.Sys.Permissions.Permissions.gbCheckTaskPermission(oclientinfo, "PPSOrders_NotCheckSerialNumber", "");

                            // A request to skip serial checks is honoured only with the
                            // PPSOrders_NotCheckSerialNumber task permission. The flag is
                            // overwritten with the permission result, so after the first
                            // serial-number row it holds that result for all later rows.
                            if (!bNotCheckSerialNumber)
                            {
                                // Each ident group in every variant position is looked up among
                                // the journal serial numbers of stock positions for this product
                                // referenced to any production order, not only this one. A serial
                                // number received once through any order therefore blocks a second
                                // receipt.
                                foreach (VariantInfoPos position in oVar.VariantPositions)
                                {
                                    foreach (object serialGroup in position.IdentGroups)
                                    {
                                        int serialGroupID = DataTypeFunctions.glCInt(serialGroup);
                                        bool serialGroupExists = DataMethods.gbDBExists(oclientinfo, "1",
                                             "tdStockSessionPos ssp WITH (NOLOCK)" +
                                             " INNER JOIN tdStockJournalMain sjm WITH (NOLOCK) ON ssp.PosID=sjm.PosID" +
                                             " INNER JOIN tdStockJournalWarehouse sjw WITH (NOLOCK) ON sjm.JournalMainID=sjw.JournalMainID" +
                                             " INNER JOIN tdStockJournalSerialNumbers sjsn WITH (NOLOCK) ON sjw.JournalWarehouseID=sjsn.JournalWarehouseID",
                                             "sjsn.IdentGroup=" + serialGroupID + " AND ssp.ProductID=" + oRec.get_Item("ProductID").lValue + " AND ssp.ReferenceEntity='PPSOrders'", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                        if (serialGroupExists)
                                        {
                                            string serialNumber = dorrador.Sys.Data.DataMethods.gsGetDBValue(oclientinfo, "SerialNumber", "tdSerialNumbers", "IdentGroup=" + serialGroupID + " AND ProductID=" + oRec.get_Item("ProductID").lValue.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                            sError = "Die Seriennummer $1 wurde schon produziert";
                                            oclientinfo.oErrors.bAdd(StringFunctions.Replace(Dictionary.gsTranslate(oclientinfo, sError), "$1", serialNumber, true));
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    oRec.MoveNext();
                }
                return true;
            }
            catch (System.Exception er)
            {
                // The exception is logged as a system event together with its stack trace, and it
                // is also reported to the user.
                oclientinfo.LogSysEvent("unbekannter Fehler beim Prüfen der Lagerbuchungen:" + er.Message + " / " + er.StackTrace);
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler beim Prüfen der Lagerbuchungen:") + er.Message);
                return false;
            }
        }
        #endregion
        /// <summary>
        /// Check gbCheckStockInVSRemovingQuantity
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <returns></returns>

        public static bool gbCheckStockInVsRemovingQuantity(ClientInfo oClientInfo, int lPPSOrderID, decimal cNewStateQuantity)
        {
            // Init
            PPSOrder oPPSOrder;

            // Load
            oPPSOrder = new PPSOrder();

            if (!oPPSOrder.bLoad(oClientInfo, lPPSOrderID))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Produktionsauftrag konnte nicht geladen werden"));
                return false;
            }
            // Only orders with manual removal are checked; for all other orders the receipt is
            // allowed at once.
            if (oPPSOrder.oMember.get_lProp("IsManualRemoving", 0) == 0)
                return true;
            decimal cQuantity;
            // The check quantity is the already received State5 plus the new receipt. For example,
            // 40 received and 20 new give 60 to compare against the component removals.
            cQuantity = oPPSOrder.oStates.get_cProp("State5", 0m) + cNewStateQuantity;
            int lStockSessionID = PPSOrderConfirmStockFunctions.glGetSessionID(oClientInfo, lPPSOrderID);
            return PPSOrderStockFunctions.mbCheckStockInVsRemovingQuantity(oClientInfo, oPPSOrder, oPPSOrder.oPositions, cQuantity, lStockSessionID);
        }
        #region public static int glGetWarehouseIn(ClientInfo oClientInfo, int lProductID)
        /// <summary>
        /// Get Warehouse In
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lProductID"></param>
        /// <returns></returns>
        public static int glGetWarehouseIn(ClientInfo oClientInfo, int lProductID)
        {
            int lReturn = 0, lDivisionNr;
            Recordset orec;
            string sWhere;

            // Who is Division
            orec = DataMethods.grsGetDBRecordset(oClientInfo, "DivisionDependency", "tdProducts", "ProductID=" + lProductID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // A product missing from tdProducts returns 0.
            if (orec.EOF) return 0;
            // Get the Division
            lDivisionNr = orec.get_Item("DivisionDependency").lValue;

            // Prepare Where
            sWhere = "ProductID=" + lProductID;
            // Here any DivisionDependency other than 0 selects the client's current division row,
            // unlike the price lookups, which test for -1.
            if (lDivisionNr == 0)
                sWhere = sWhere + " and DivisionNr=0";
            else
                sWhere = sWhere + " and DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr;

            orec = DataMethods.grsGetDBRecordset(oClientInfo, "ManufacturingWarehouseIn,MainWarehouse", "tdProductStockInfo", sWhere, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (orec.EOF) return 0;
            // The inbound manufacturing warehouse wins and the product's main warehouse is the
            // fallback. The result is 0 when neither is set or no stock info row exists.
            if (lReturn == 0)
                lReturn = orec.get_Item("ManufacturingWarehouseIn").lValue;
            if (lReturn == 0)
                lReturn = orec.get_Item("MainWarehouse").lValue;
            return lReturn;
        }
        #endregion
        /// <summary>
        /// Get Dimensions of a Product
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lProductID"></param>
        /// <param name="bOnlyOptional"></param>
        /// <returns></returns>
        public static int glProductDimensions(ClientInfo oclientinfo, int lProductID, bool bOnlyOptional)
        {
            // Counts the dimensions assigned to the product; with bOnlyOptional, only dimensions
            // whose Mandetory flag is 0 are counted. gsGetVariantInfo uses the total to decide
            // whether variant XML is built at all, and the optional count to choose the
            // single-position or the serial-number form.
            if (bOnlyOptional)
                return DataMethods.glGetDBCount(oclientinfo, "tdProductDimensions  inner join tdDimensions on tdProductDimensions.DimensionID = tdDimensions.DimensionID", "Mandetory=0  and Productid=" + lProductID, "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            else
                return DataMethods.glGetDBCount(oclientinfo, "tdProductDimensions  inner join tdDimensions on tdProductDimensions.DimensionID = tdDimensions.DimensionID", "Productid=" + lProductID, "*", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
        }

        #region public static string gsGetVariantInfoDialog(ClientInfo oclientinfo, string sXML)
        /// <summary>
        /// Get Variant info and prepare XML
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="sXML"></param>
        /// <returns></returns>
        public static string gsGetVariantInfoDialog(ClientInfo oclientinfo, string sXML, int lProductID, int lVariantID, string sUnit, int lWarehouseID, decimal cQuantity, bool bAddQuntity)
        {
            // Init
            Recordset orec;

            // Get Recordset
            orec = DataMethods.grsGetDBRecordset(oclientinfo, "ProductNumber,Matchcode,BaseUnit,BaseDecimals,VariantPrices", "tdProducts", "ProductID=" + lProductID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            int lVariantPrices, lUnitDecimals = 0;
            string sProductNumber, sMatchcode, sUnitDesc;
            if (!orec.EOF)
            {
                sProductNumber = orec.get_Item("ProductNumber").sValue;
                sMatchcode = orec.get_Item("Matchcode").sValue;
                // Decimals come from BaseDecimals only when the unit is empty (the base unit is
                // then used) or equals the base unit. For any other unit they stay 0.
                if (sUnit.bIsNullOrEmpty())
                {
                    sUnit = orec.get_Item("BaseUnit").sValue;
                    lUnitDecimals = orec.get_Item("BaseDecimals").lValue;
                }
                else
                    if (sUnit == orec.get_Item("BaseUnit").sValue)
                        lUnitDecimals = orec.get_Item("BaseDecimals").lValue;
                lVariantPrices = orec.get_Item("VariantPrices").lValue;

            }
            else
                return "";

            // Get Decimals
            if (lUnitDecimals == -1)
                lUnitDecimals = DataMethods.glGetDBValue(oclientinfo, "UnitDecimals", "tdProductUnits", "ProductID=" + lProductID + " AND Unit=" + DataTools.gsStr2Sql(sUnit), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // A decimals value of -1 from BaseDecimals is resolved per unit from tdProductUnits.
            // The unit description is read from tdUnits and is empty when the unit is not found.
            sUnitDesc = DataMethods.gsGetDBValue(oclientinfo, "UnitDesc", "tdUnits", " UnitName=" + DataTools.gsStr2Sql(sUnit), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // An empty string comes back when the product is missing. msGetVariantXML also returns
            // an empty string for products without variants or serial numbers.
            return msGetVariantXML(oclientinfo, lProductID, sProductNumber, sMatchcode, sUnit, lUnitDecimals, sUnitDesc, lWarehouseID, lVariantID, lVariantPrices, cQuantity, bAddQuntity, sXML);
        }
        #endregion
        #region private static string msGetVariantXML(ClientInfo oClientInfo, int lProductID, string sProductNumber, string sMatchcode, string sUnit, int lUnitDecimals, string sUnitDesc, int lWarehouseId, int lFixVariantID, int lVariantPrices)
        /// <summary>
        /// Get Variant XML
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lProductID"></param>
        /// <param name="sProductNumber"></param>
        /// <param name="sMatchcode"></param>
        /// <param name="sUnit"></param>
        /// <param name="lUnitDecimals"></param>
        /// <param name="sUnitDesc"></param>
        /// <param name="lWarehouseId"></param>
        /// <param name="lFixVariantID"></param>
        /// <param name="lVariantPrices"></param>
        /// <returns></returns>
        private static string msGetVariantXML(ClientInfo oClientInfo, int lProductID, string sProductNumber, string sMatchcode, string sUnit, int lUnitDecimals, string sUnitDesc, int lWarehouseId, int lFixVariantID, int lVariantPrices, decimal cQuantity, bool bAddQuantity, string sConfig)
        {
            // init
            string sRet;
            bool lHasVariants = false, lHasIdentGrp = false;


            // init
            StockProductInfo.gbGetVariantInfo(oClientInfo, lProductID, ref lHasVariants, ref lHasIdentGrp);
            // Products without variants and without serial numbers give an empty string, so
            // callers can treat an empty result as no variant dialog being needed.
            if (!lHasVariants && !lHasIdentGrp)
                // nothing to do
                return ("");

            // XML
            sRet = "<Params>";
            // Boolean flags are written as integers through glCInt, both here and for HasVariants
            // and HasSerialNumbers below.
            sRet = sRet + "<AddQuantity>" + DataTypeFunctions.glCInt(bAddQuantity) + "</AddQuantity>";


            // Show unused
            sRet = sRet + "<ShowUnUsed>-1</ShowUnUsed>";

            // PosID
            sRet = sRet + "<PosID>0</PosID>";

            // Produkt
            sRet = sRet + "<ProductID>" + lProductID + "</ProductID>";
            sRet = sRet + "<ProductNumber>" + XmlFunctions.gsXMLEncode(sProductNumber) + "</ProductNumber>";
            sRet = sRet + "<Matchcode>" + XmlFunctions.gsXMLEncode(sMatchcode) + "</Matchcode>";
            sRet = sRet + "<Quantity>" + cQuantity + "</Quantity>";
            sRet = sRet + "<DisableSerialNumbers>0</DisableSerialNumbers>";

            // Unit
            sRet = sRet + "<Unit>" + sUnit + "</Unit>";
            sRet = sRet + "<UnitDecimals>" + lUnitDecimals + "</UnitDecimals>";
            sRet = sRet + "<UnitDesc>" + sUnitDesc + "</UnitDesc>";

            // Shows if further configuration is needed
            sRet = sRet + "<HasVariants>" + DataTypeFunctions.glCInt(lHasVariants) + "</HasVariants>";
            sRet = sRet + "<HasSerialNumbers>" + DataTypeFunctions.glCInt(lHasIdentGrp) + "</HasSerialNumbers>";

            // Warehouse
            sRet = sRet + "<WarehouseID>" + lWarehouseId + "</WarehouseID>";
            sRet = sRet + "<ShowSingle>" + "0" + "</ShowSingle>";

            // Config
            if (sConfig.bIsNotNullOrEmpty())
                sRet = sRet + sConfig;
            else
            {
                // VariantInfo
                VariantInfo oVariantInfo;
                // Without a supplied config, an empty VariantInfo carrying only lFixVariantID as
                // MainVariantID is serialized. A supplied sConfig is embedded verbatim instead.
                oVariantInfo = new VariantInfo();
                oVariantInfo.oMember.set_Prop("MainVariantID", lFixVariantID);
                sRet = sRet + oVariantInfo.sXML(true);
            }

            sRet = sRet + "</Params>";
            return sRet;
        }
        #endregion

        #region private static decimal mcGetCalculationPrice(ClientInfo oclientinfo, PPSOrder oPPSOrder, decimal cQuantity)
        /// <summary>
        /// Returns a per-unit price for the order's product according to the GetStockInType setting
        /// of its config. Values 0 and 1 read a stored calculated purchase price, 2 runs the
        /// configured calculation scheme, and any other value yields 0.
        /// </summary>
        private static decimal mcGetCalculationPrice(ClientInfo oclientinfo, PPSOrder oPPSOrder, decimal cQuantity)
        {
            CalculationDefinition oCalculation = new CalculationDefinition();
            int lSchemaID;
            int lVersionID;
            int lPPSOrderID;
            decimal cCalcPrice = 0.0m;
            int lStockInType = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "GetStockInType", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""));
            switch (lStockInType)
            {
            case 0:
            case 1:
            {
                int lUseVariantValuation = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "UseVariantValuation", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""));
                int productID = oPPSOrder.oMember.get_lProp("ProductID", 0);
                // UseVariantValuation -1 prices the order's variant; otherwise the variant-0 row
                // is read. Division-dependent products use the client's division, all others
                // division 0. Type 0 reads CalcPurchasePrice and type 1 reads CalcPurchasePrice2.
                int variantID = ((lUseVariantValuation == -1) ? oPPSOrder.oMember.get_lProp("VariantID", 0) : 0);
                string fieldName = ((lStockInType == 0) ? "CalcPurchasePrice" : "CalcPurchasePrice2");
                bool divDepend = DataMethods.gbGetDBValue(oclientinfo, "DivisionDependency", "tdProducts", "ProductID=" + productID, false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                cCalcPrice = DataMethods.gcGetDBValue(oclientinfo, fieldName, "tdProductStockInfo", "ProductID=" + productID + " AND VariantID=" + variantID + " AND DivisionNr=" + (divDepend ? oclientinfo.oClientProperties.lDivisionNr : 0), 0.0m, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                break;
            }
            case 2:
            {
                lSchemaID = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "CalculationSchemeID", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""));
                lVersionID = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "VersionID", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""));
                int lUseJournal = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "UseJournal", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""));
                int lUseSchemaOrderQuantity = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "UseSchemaOrderQuantity", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""));
                decimal cStateQuantity;
                // The divisor is the quantity passed in, with 0 replaced by 1, when UseJournal is
                // -1 and UseSchemaOrderQuantity is 0. Otherwise it is the order's State1.
                if (lUseJournal == -1 && lUseSchemaOrderQuantity == 0)
                {
                    cStateQuantity = cQuantity;
                    if (cStateQuantity == 0m)
                    {
                        cStateQuantity = 1.0m;
                    }
                }
                else
                {
                    cStateQuantity = oPPSOrder.oStates.get_cProp("State1", 0);
                }
                lPPSOrderID = oPPSOrder.oMember.get_lProp("PPSOrderID", 0);
                oCalculation.gbLoad(oclientinfo, lSchemaID, lVersionID);
                CalculationMethods.gbInitPPSOrder(oclientinfo, oCalculation, lPPSOrderID);
                // The scheme is calculated for cQuantity. The total is read from each position's
                // property named Quantity followed by the string form of cQuantity, and only
                // positions whose PPSStockIn is -1 count. If several are flagged, the last one
                // wins. Example: cQuantity 10, a total of 250 and a divisor of 10 give a price of
                // 25.
                oCalculation.gbCalculate(oclientinfo, cQuantity, lUseJournal);
                {
                    foreach (CalculationPos oCalculationPos in oCalculation.oPositions)
                    {
                        if (oCalculationPos.oMembers.get_sProp("PPSStockIn", "") == "-1")
                        {
                            cCalcPrice = oCalculationPos.oMembers.get_cProp("Quantity" + cQuantity.ToString(), 0) / cStateQuantity;
                        }
                    }
                    break;
                }
            }
            }
            return cCalcPrice;
        }
        #endregion
        #region private static bool mbdeletestockinentries(ClientInfo oclientinfo, int lPPSOrderID, int lTempPPSFinalStockID)
        /// <summary>
        /// delete StockInEntries
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="lTempPPSFinalStockID"></param>
        /// <returns></returns>
        private static bool mbDeleteStockInEntries(ClientInfo oclientinfo, int lPPSOrderID, int lTempPPSFinalStockID)
        {
            // Init
            string sWhere;
            try
            {
                // Deletes only the current user's rows for the order; a nonzero ID narrows the
                // delete to one row, while 0 removes them all. Finding no rows to delete still
                // counts as success.
                sWhere = "UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser) + " and PPSOrderID=" + lPPSOrderID;
                if (lTempPPSFinalStockID != 0)
                    sWhere = sWhere + " and TempPPSFinalStockID=" + lTempPPSFinalStockID;
                DataMethods2.glDBDelete(oclientinfo, "tsTempPPSFinalStock", sWhere);
                return true;
            }
            catch (System.Exception er)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Löschen der alten Lagerbuchungseinträge ist ein unbekannter Fehler aufgeteten:") + er.Message);
                return false;
            }
        }
        #endregion
        #region public static string gsGetVariantInfo(ClientInfo oclientinfo, int lPPSOrderID, decimal cSetQuantity)
        /// <summary>
        /// get the Variant info
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="cSetQuantity"></param>
        /// <returns></returns>
        public static string gsGetVariantInfo(ClientInfo oclientinfo, int lPPSOrderID, decimal cSetQuantity)
        {
            return gsGetVariantInfo(oclientinfo, lPPSOrderID, cSetQuantity, false);
        }
        /// <summary>
        /// Builds VariantInfo XML for the order's product, or for its scrap product when bScrap is
        /// set, at the given quantity. Products without dimensions get an empty string. A missing
        /// order adds an error and also returns an empty string.
        /// </summary>
        public static string gsGetVariantInfo(ClientInfo oclientinfo, int lPPSOrderID, decimal cSetQuantity, bool bScrap)
        {
            string sRet = "";
            try
            {
                Recordset oSrcRec;
                int lProductID, lVariantID;
                decimal cQuantity;
                if (!bScrap)
                {
                    // The open quantity on the user's order edit row is consulted only for the
                    // main product. When it differs from cSetQuantity, or no edit row exists, the
                    // passed quantity is used.
                    oSrcRec = DataMethods.grsGetDBRecordset(oclientinfo, "OpenState5", "tsTempPPSOrderEdit", "UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser) + " and PPSOrderID=" + lPPSOrderID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (!oSrcRec.EOF)
                    {
                        if (oSrcRec.get_Item("OpenState5").cValue == cSetQuantity)
                            cQuantity = oSrcRec.get_Item("OpenState5").cValue;
                        else
                            cQuantity = cSetQuantity;
                    }
                    else
                        cQuantity = cSetQuantity;
                }
                else
                    cQuantity = cSetQuantity;

                if (sRet.bIsNullOrEmpty())
                {
                    oSrcRec = DataMethods.grsGetDBRecordset(oclientinfo, 
                                                            "ProductID,VariantID,ScrapProductID,ScrapVariantID", 
                                                            "tdPPSOrders", 
                                                            "PPSOrderID=" + lPPSOrderID, 
                                                            "", 
                                                            "", 
                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (oSrcRec.EOF)
                    {
                        oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler bei dem Ermitteln der Variantendefinition: Auftrag ist nicht vorhanden"));
                        return "";
                    }
                    if (!bScrap)
                    {
                        lProductID = oSrcRec.get_Item("ProductID").lValue;
                        lVariantID = oSrcRec.get_Item("VariantID").lValue;
                    }
                    else
                    {
                        lProductID = oSrcRec.get_Item("ScrapProductID").lValue;
                        lVariantID = oSrcRec.get_Item("ScrapVariantID").lValue;
                    }
                        
                    // Proceed
                    if (glProductDimensions(oclientinfo, lProductID, false) > 0)
                    {
                        // with variants
                        VariantInfo oVariantInfo;
                        VariantInfoPos oPos;
                        // When all of the product's dimensions are mandatory, one position is
                        // built with the whole quantity and the order's variant, and no serial
                        // numbers are added.
                        if (glProductDimensions(oclientinfo, lProductID, true) == 0)
                        {
                            // without serial NR
                            oVariantInfo = new VariantInfo();
                            oVariantInfo.oMember.set_Prop("MainVariantID", lVariantID);
                            oPos = new VariantInfoPos();
                            oPos.cQuantity = cQuantity;
                            oPos.lVariantID = lVariantID;
                            oVariantInfo.VariantPositions.Add(oPos, "", -1, -1);
                        }
                        else
                        {
                            // with serial NR
                            oVariantInfo = new VariantInfo();
                            oVariantInfo.oMember.set_Prop("MainVariantID", lVariantID);
                            // With optional dimensions, positions come from the order's variant
                            // rows with a quantity above 0, including their descriptions. For
                            // scrap, an empty recordset replaces them, so the scrap XML has no
                            // positions and carries only MainVariantID.
                            Recordset oRec = DataMethods.grsGetDBRecordset(oclientinfo,
                                                                            "ov.PPSOrderVariantID,ov.VariantID,ov.Quantity,pv.VariantDesc",
                                                                            "tdPPSOrderVariants ov" +
                                                                            " LEFT JOIN tdProductVariants pv on ov.VariantID = pv.VariantID",
                                                                            "PPSOrderID = " + lPPSOrderID + " AND ov.Quantity > 0",
                                                                            "", 
                                                                            "", 
                                                                            dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            // ignore Variant for scrapArticle
                            if (bScrap)
                            {
                                oRec = new Recordset();
                            }

                            while (!oRec.EOF)
                            {
                                oPos = new VariantInfoPos();
                                oPos.cQuantity = oRec.get_Item("Quantity").cValue;
                                oPos.lVariantID = oRec.get_Item("VariantID").lValue;
                                if (!DataTypeFunctions.IsNull(oRec.get_Item("VariantDesc")))
                                    oPos.sVariantDesc = oRec.get_Item("VariantDesc").sValue;
                                else
                                    oPos.sVariantDesc = "";
                                // search for unused serial numbers of position
                                Recordset oRecIdent = DataMethods.grsGetDBRecordset(oclientinfo,
                                                                                    "TOP " + DataTypeFunctions.glCInt( cQuantity) + " IdentGroup",
                                                                                    "tdPPSOrderSerialNumbers",
                                                                                    "PPSOrderVariantID=" + oRec.get_Item("PPSOrderVariantID").lValue + 
                                                                                    " AND IdentGroup NOT IN ( " +
                                                                                    "SELECT sjsn.IdentGroup  FROM tdStockSessionPos ssp" +
                                                                                    " INNER JOIN tdStockJournalMain sjm on ssp.PosID=sjm.PosID" +
                                                                                    " INNER JOIN tdStockJournalWarehouse sjw ON sjm.JournalMainID=sjw.JournalMainID" +
                                                                                    " LEFT JOIN tdStockJournalSerialNumbers sjsn ON sjw.JournalWarehouseID=sjsn.JournalWarehouseID" +
                                                                                    " WHERE ReferenceEntity='PPSOrders' AND ReferenceInfo=" + lPPSOrderID + ")",
                                                                                    "", 
                                                                                    "", 
                                                                                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                                // For each variant row, up to glCInt(cQuantity) serial ident
                                // groups of that order variant are picked that do not yet appear
                                // in the stock journal of this order's receipts. The limit uses
                                // the total quantity, not the row's own quantity; for example, a
                                // quantity of 5 gives TOP 5 for every row.
                                while (!oRecIdent.EOF)
                                {
                                    oPos.IdentGroups.Add(oRecIdent.get_Item("IdentGroup").lValue, "", -1, -1);
                                    oRecIdent.MoveNext();
                                }
                                
                                    
                                oVariantInfo.VariantPositions.Add(oPos, "", -1, -1);
                                oRec.MoveNext();
                            }
                        }
                        return oVariantInfo.sXML(true);
                    }
                    else
                        sRet = "";
                }
                return sRet;
            }
            catch (System.Exception er)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei dem Ermitteln der Variantendefinition:") + er.Message);
                return "";
            }
        }
        #endregion
        #region private static bool mbCheckStockInVsRemovingQuantity(ClientInfo oClientInfo, PPSOrder oPPSOrder, PPSOrderPositions colPositions, decimal cStateQuantity, int lStockSessionID)
        /// <summary>
        /// Check StockIn vs. quantity
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oPPSOrder"></param>
        /// <param name="colPositions"></param>
        /// <param name="cStateQuantity"></param>
        /// <param name="lStockSessionID"></param>
        /// <returns></returns>
        private static bool mbCheckStockInVsRemovingQuantity(ClientInfo oClientInfo, PPSOrder oPPSOrder, PPSOrderPositions colPositions, decimal cStateQuantity, int lStockSessionID)
        {
            // Init
            decimal cBaseQuantity, cPosQuantity;
            string sPreviouslySet;
            QueryParams oQueryParams;

            // An empty position list passes.
            if (colPositions.lCount() == 0)
                return true;

            // Check
            foreach (PPSOrderPos oPos in colPositions)
            {
                // Son of son
                if (oPos.oPositions.lCount() > 0)
                {
                    // Sub-positions are checked first, depth first, with the same state quantity;
                    // any failure below stops the whole check.
                    if (!mbCheckStockInVsRemovingQuantity(oClientInfo, oPPSOrder, oPos.oPositions, cStateQuantity, lStockSessionID))
                        return false;
                }

                // params
                oQueryParams = new QueryParams();
                // Parameters are bound through QueryParams. Only positions whose component
                // position type has StockCheck set, and whose product's type is a stock type, are
                // compared.
                oQueryParams.AddParamLong("ComponentPosTypeID", oPos.oMember.get_lProp("ComponentPosTypeID", 0));
                oQueryParams.AddParamLong("ProductID", oPos.oMember.get_lProp("ReferenceKeyID", 0));
                oQueryParams.AddParamString("PPSOrderPosID", oPos.oMember.get_sProp("PPSOrderPosID", ""));

                // Check: only stock checked stock products
                if ((DataMethods.gbGetDBValuePQ(oClientInfo, "StockCheck", "tdComponentPosTypes", "ComponentPosTypeID=@ComponentPosTypeID", oQueryParams, false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient)) &&
                    (DataMethods.gbGetDBValuePQ(oClientInfo, "pt.IsStock", "tdProductTypes pt INNER JOIN tdProducts p ON pt.ProductTypeID=p.ProductType", "p.ProductID=@ProductID", oQueryParams, false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient)))
                {
                    // PrePosition
                    cPosQuantity = DataMethods.gcGetDBValuePQ(oClientInfo, "SUM(Quantity)", "tdStockSessionPos", "ReferenceEntity='PPSOrderPositions' AND ReferenceInfo=@PPSOrderPosID", oQueryParams, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    // The removed quantity is the sum over all stock session positions referenced
                    // to this order position. Its unit is read from one of those rows, or from
                    // PosUnit when none exist.
                    sPreviouslySet = DataMethods.gsGetDBValuePQ(oClientInfo, "Unit", "tdStockSessionPos", "ReferenceEntity='PPSOrderPositions' AND ReferenceInfo=@PPSOrderPosID", oQueryParams, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (string.IsNullOrEmpty(sPreviouslySet))
                        sPreviouslySet = oPos.oMember.get_sProp("PosUnit", "");

                    // Quantity
                    oPos.bLoadStates(oClientInfo);
                    // The required quantity is BaseComponentQuantity times the checked order
                    // quantity plus the position's State5. Example: 2 per unit times 60 plus 0
                    // gives 120.
                    cBaseQuantity = oPos.oMember.get_cProp("BaseComponentQuantity", 0m) * cStateQuantity + oPos.oStates.get_cProp("State5", 0m);

                    // ConvertToTargetUnit
                    decimal newCPosQuantity = 0m;
                    // A failed conversion of the removed quantity from its unit to PosUnit adds an
                    // error and fails the check.
                    if (!dorrador.TalsaLor.Base.ProductUnits.ProductUnit.gbConvertUnitToUnit(oClientInfo, cPosQuantity, sPreviouslySet, oPos.oMember.get_lProp("ReferenceKeyID", 0), ref newCPosQuantity, oPos.oMember.get_sProp("BaseUnit",""), oPos.oMember.get_sProp("PosUnit", "")) )
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Basiseinheit kann nicht in Zieleinheit umgerechnet werden"));
                        return false;
                    }

                    // When the required quantity exceeds the removed quantity converted to
                    // PosUnit, the check fails without adding an error message; equal quantities
                    // pass.
                    if (cBaseQuantity > newCPosQuantity)
                        return false;
                }
            }
            return true;
        }
        #endregion

    }
}
