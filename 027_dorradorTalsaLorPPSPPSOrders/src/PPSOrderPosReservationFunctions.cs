using System;
using dorrador.TalsaLor.Stock.StockReservation;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Methods to supply PPSOrderPositionFunctions with reservation functions
    /// </summary>
    public class PPSOrderPosReservationFunctions
    {
        #region Main Reservation Functions
        /// <summary>
        /// Check whether reservations are used at all
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <returns></returns>
        public static bool gbUseReservation(ClientInfo oclientinfo)
        {
            // Returns whatever the general property "UseReservation" holds. No other check is
            // made, so callers rely on this flag alone to decide whether reservations are handled.
            bool gbReturn = GeneralProperties.gbGetGeneralProperty(oclientinfo, "UseReservation");
            return gbReturn;
        }

        /// <summary>
        /// Creates the reservation if not already exists.
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="oPPSOrder">Order which will get the link for the reservation in PPSOrder.ReservationID</param>
        /// <returns>new reservationID (wb_ReservationID)</returns>
        public static int glCreateReservation(ClientInfo oclientinfo, PPSOrder oPPSOrder)
        {
            Reservation oReservation = new Reservation();
            try
            {
                // An order owns at most one reservation header. Any positive ReservationID is
                // returned unchanged, so repeated calls for several positions share the same
                // header.
                if (oPPSOrder.oMember.get_lProp("ReservationID") > 0)
                {
                    // Reservation is already there, do NOT create a new one
                    return oPPSOrder.oMember.get_lProp("ReservationID");
                }
                #region Prepare master header info 
                oReservation.oMember.set_Prop("ShowReferenceID", oPPSOrder.oMember.get_lProp("PPSOrderID"));
                // 11000 marks the reference as a production order; ShowReferenceID above holds
                // that order's PPSOrderID.
                oReservation.oMember.set_Prop("ShowReferenceEntityID", 11000); // wfConstEntityKeys::wfConstEntityKeyPPSOrders == 11000
                oReservation.oMember.set_Prop("DivisionNr", oPPSOrder.oMember.get_lProp("DivisionNr"));
                // The matchcode is the order number and description joined by one space, e.g.
                // "A-100" and "Frame" give "A-100 Frame".
                oReservation.oMember.set_Prop("Matchcode", oPPSOrder.oMember.get_sProp("PPSOrderNumber") + " " + oPPSOrder.oMember.get_sProp("DescriptionText"));
                oReservation.oMember.set_Prop("AddressID", oPPSOrder.lGetAddressID(oclientinfo));
                #endregion

                // On failure the order keeps ReservationID 0, so the next call tries to create the
                // header again.
                if (!oReservation.bInsert(oclientinfo))
                {
                    oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Reservierung kann nicht angelegt werden"));
                    return 0; // no success
                }
                int lReservationID = oReservation.oMember.get_lProp("ReservationID");
                // The new ID is written back to the order and saved. If the save fails, the
                // reservation row already exists in the database but the order does not point to
                // it, and 0 is returned.
                oPPSOrder.oMember.set_Prop("ReservationID", lReservationID);
                if (!oPPSOrder.bSave(oclientinfo))
                {
                    return 0; // no success
                }
                return lReservationID;
            }
            catch(Exception e)
            {
                // Every failure path returns 0, so callers must treat 0 as "no reservation".
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler beí der Anlage der Reservierung:") + e.Message);
                return 0; // no sucess
            }
        }

        /// <summary>
        /// creates a new reservation and the apropriate reservation position for a PPSOrderPos (or subsequent PPSOrderPos)
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="cQuantity">Quantity to reserve</param>
        /// <param name="cCurrentQuantity">Quantity that already exists (based on m_Quantity)</param>
        /// <param name="oPPSOrder">owner of the position</param>
        /// <param name="oPPSOrderPos"></param>
        /// <returns>new reservation_id (wb_ReservationPositionID)</returns>
        public static int glAddReservationPosition(ClientInfo oclientinfo, PPSOrder oPPSOrder, PPSOrderPos oPPSOrderPos, decimal cQuantity, decimal cCurrentQuantity)
        {
            #region works on wb.ReservationPosition

            try
            {
                ReservationPosition oReservationPos = new ReservationPosition();
                #region Check whether to create and how to create
                // all reservation stuff is already done and done for exactly this position
                decimal cAssigned;
                decimal cReservationQuantity;
                decimal cTotalThresholdQuantity;
                decimal cQuantityInBaseUnit = 0M;
                string sVariantInfo;

                // Sums what is still assigned to this position across all its reservation
                // positions, i.e. BaseQuantity minus QuantityRemoved, filtered by entity 11100 for
                // order positions. The left joins keep positions that have no assignment rows. The
                // default 0 is used when nothing is found.
                cAssigned = DataMethods.gcGetDBValue(oclientinfo, "sum(tdStockReservationAssignStocks.BaseQuantity-tdStockReservationAssignStocks.QuantityRemoved) as Assigned ", "tdStockReservationPositions left join tdStockReservationPosAssignments on tdStockReservationPositions.ReservationPosID = tdStockReservationPosAssignments.ReservationPosID LEFT JOIN tdStockReservationAssignStocks on tdStockReservationAssignStocks.ReservationPosAssignID = tdStockReservationPosAssignments.ReservationPosAssignID", "RelReferenceEntityID=11100 and RelReferenceID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID"), 0.0M, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // Only the part not yet covered is reserved. Example: cQuantity 10 with 4 still
                // assigned reserves 6. With 10 or more assigned, nothing is reserved.
                cReservationQuantity = cQuantity - cAssigned;
                // -1 means "already covered" and is distinct from 0, which means failure. Callers
                // must tell the two apart.
                if (cReservationQuantity <= 0M)
                {
                    // was allready reserved - no new reservation should be created
                    return -1;
                }
                // calculate reservation quantity in base unit (would happen in the business layer also but I need it decided for the assignment to stock)
                dorrador.TalsaLor.Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oclientinfo, cReservationQuantity, oPPSOrderPos.oMember.get_sProp("PosUnit"), oPPSOrderPos.oMember.get_lProp("ReferenceKeyID"), ref cQuantityInBaseUnit);
                // compute variantinfo 
                sVariantInfo = oPPSOrderPos.gsGetVariantInfo(oclientinfo, cReservationQuantity);
                #endregion

                #region create new wb.ReservationPosition
                // Creates the order-level header on first use. If that fails, this gets 0 and the
                // position insert below is what reports the failure.
                oReservationPos.oMember.set_Prop("ReservationID", glCreateReservation(oclientinfo, oPPSOrder)); // Create (if not already done) the master of the reservation (wfConstEntityKeys::wfConstEntityKeyPPSOrders == 11000)
                oReservationPos.oMember.set_Prop("ProductID", oPPSOrderPos.oMember.get_lProp("ReferenceKeyID"));
                oReservationPos.oMember.set_Prop("VariantInfo", sVariantInfo);
                // write the DBValue like stated in Datasheet (cQuantity)
                oReservationPos.oMember.set_Prop("Quantity", cQuantityInBaseUnit);
                oReservationPos.oMember.set_Prop("Unit", oPPSOrderPos.oMember.get_sProp("PosUnit"));
                // The reservation lasts until the position's delivery date.
                oReservationPos.oMember.set_Prop("ReservationUntil", oPPSOrderPos.oMember.get_dtProp("DeliveryDate"));
                oReservationPos.oMember.set_Prop("DeliveryDate", oPPSOrderPos.oMember.get_dtProp("DeliveryDate"));
                oReservationPos.oMember.set_Prop("RelReferenceID", oPPSOrderPos.oMember.get_lProp("PPSOrderPosID"));
                oReservationPos.oMember.set_Prop("RelReferenceEntityID", 11100); // wfConstEntityKeys::wfConstEntityKeyPPSOrderPositions == 11100
                #endregion

                #region persist the new wb.ReservationPos
                // write into Database, including further tests
                if (!oReservationPos.bInsert(oclientinfo))
                {
                    //HINT: Fehlermeldung derzeit im Businesstask in bInit (Felder auf die eine FK Beziehung besteht)
                    oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler beí dem Einfügen einer der Reservierungposition"));
                    return 0; // no success
                }
                int lReservationPositionID = oReservationPos.oMember.get_lProp("ReservationPosID");
                // An insert that reports success but yields no ID is still treated as a failure.
                if (lReservationPositionID == 0)
                {
                    oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler beí dem Einfügen einer der Reservierungposition"));
                    return 0; // no success
                }
                // RefKeyID of wb.ReservationPosition ("ID des Artikels") is calculated internally in the business task 
                // Write back to wfPPSOrderPos and wfProductPlanning
                string sPpwCondition = "PlanningType=6 AND OrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID") + " AND MainPosID=" + oPPSOrder.lPPSOrderID;
                // Links the planning row of type 6 for this position and order to the new
                // reservation position. sPpwCondition is reused further down for the assigned
                // quantity.
                DataMethods2.glDBUpdate(oclientinfo, "tdProductPlanning", "ReservationPosID=" + lReservationPositionID, sPpwCondition);
                #endregion
                #endregion

                // automatic assignment of reservation to stock and write back to local entity 
                if (PPSOrderFunctions.glGetPPSProperty(oclientinfo, "AutoAssignmentProducts", oPPSOrder.oMember.get_sProp("PPSOrderConfigID"))==-1)
                {
                    // Only product positions can be assigned automatically, and only when the
                    // dimension check returns 0.
                    if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
                    {
                        if (PPSOrderStockFunctions.glProductDimensions(oclientinfo, oPPSOrderPos.oMember.get_lProp("ReferenceKeyID"), true) == 0)
                        {
                            // automatic assignment of reservation to stock 
                            if (!ReservationFunctions.gbAssignReservation(oclientinfo, lReservationPositionID, oPPSOrderPos.oMember.get_lProp("WarehouseOut"), oPPSOrderPos.oMember.get_lProp("ReferenceKeyVariantID"), sVariantInfo))
                            {
                                // At this point the reservation position and the planning link are
                                // already stored. Returning 0 here does not undo them.
                                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler beí der Zuordnung der Reservierungposition"));
                                return 0; // no success
                            }
                            // write assigned quantity to primary entity
                            cAssigned = DataMethods.gcGetDBValue(oclientinfo, "sum(tdStockReservationAssignStocks.BaseQuantity-tdStockReservationAssignStocks.QuantityRemoved) as Assigned ", "tdStockReservationPositions left join tdStockReservationPosAssignments on tdStockReservationPositions.ReservationPosID = tdStockReservationPosAssignments.ReservationPosID LEFT JOIN tdStockReservationAssignStocks on tdStockReservationAssignStocks.ReservationPosAssignID = tdStockReservationPosAssignments.ReservationPosAssignID", "RelReferenceEntityID=11100 and RelReferenceID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID"), 0.0M, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                            DataMethods2.glDBUpdate(oclientinfo, "tdProductPlanning", "AssignedQuantity=" + DataTypeFunctions.Str(cAssigned), sPpwCondition);
                        }
                    }
                }

                return lReservationPositionID;
            }
            catch (Exception e)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler beí dem Einfügen einer der Reservierungposition:") + e.Message);
                return 0; // no sucess
            }
        }

        #endregion

        #region PPSOrderPos dependencies Reservation

        /// <summary>
        /// REMOVE assigning stock to the specified PPSOrderPos
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns></returns>
        /// <remarks>Signature slightly changed because, however. oPPSOrder shall not be used at least to correct reservation, after AssignedQuantity of PPSOrder were changed.</remarks>
        public static bool gbDeleteReservationAssignments(ClientInfo oClientInfo, PPSOrder oPPSOrder, PPSOrderPos oPPSOrderPos)
        {
            Recordset ors;
            // One order position can own several reservation positions, and the assignments of
            // each are cleared. Only the position is used to find them; oPPSOrder is not read.
            ors = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "ReservationPosID", "tdStockReservationPositions",
                "RelReferenceEntityID=11100 AND RelReferenceID=@PPSOrderPosID",
                new QueryParams("PPSOrderPosID", oPPSOrderPos.oMember.get_lProp("PPSOrderPosID")));
            while (!ors.EOF)
            {
                if (!ReservationFunctions.gbDeleteAllAssignments(oClientInfo, ors.get_Item("ReservationPosID").lValue))
                {
                    // Stops at the first failure. Assignments cleared before that point stay
                    // cleared.
                    return false;
                }
                ors.MoveNext();
            }
            return true;
        }



        #endregion
    }
}
