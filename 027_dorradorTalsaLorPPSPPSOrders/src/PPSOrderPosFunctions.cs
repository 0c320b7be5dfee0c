using System;
using System.Collections.Generic;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Stock.StockMain;
using dorrador.TalsaLor.Base.Attributes;
using ComponentFunctions = dorrador.TalsaLor.Manufacturing.Components.Functions;
using WorkprocessFunc = dorrador.TalsaLor.Manufacturing.Workprocesses.Functions;



namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Holds only static methods and no fields, so every call works purely on the ClientInfo and
    /// the objects passed in. The ClientInfo carries the connection, the error list and the session
    /// cache.
    /// </summary>
    public class PPSOrderPosFunctions
    {
        /// <summary>
        /// Berechnet die Positionsmengen einer PPS Auftragsposition und deren Unterpositionen neu
        /// </summary>
        /// <param name="oClientinfo"></param>
        /// <param name="oPPSOrderPos"></param>
        /// <returns></returns>
        public static bool gbRecalcPosQuantity(ClientInfo oClientinfo, PPSOrderPos oPPSOrderPos)
        {
            // Delegates with bReduceQuantity false. The recursive call for child positions in the
            // overload below also goes through this method, so only the sub-order of the position
            // passed in gets the caller's flag, and every descendant is recalculated with false.
            return gbRecalcPosQuantity(oClientinfo, oPPSOrderPos, false);
        }

        /// <summary>
        /// Persists a position whose quantities were already changed in memory and pushes them down
        /// the tree. It saves the position, resizes its sub-order when it is a component, and
        /// recurses into each child in oPositions. All of this happens inside one transaction, and
        /// the first failure rolls back and returns false.
        /// </summary>
        public static bool gbRecalcPosQuantity(ClientInfo oClientinfo, PPSOrderPos oPPSOrderPos, bool bReduceQuantity)
        {
            try
            {
                // From here on, each exit path pairs this begin with exactly one commit or
                // rollback, including the catch block.
                oClientinfo.oDataConn.gbBeginTrans(oClientinfo);

                // The save comes first, so the database holds the new BaseQuantity before the
                // sub-order and the children are recalculated from it.
                if (!oPPSOrderPos.bSave(oClientinfo, true))
                {
                    oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Die Positionsmengen können nicht korrigiert werden. (Position Speichern)."));
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return false;
                }

                // Only component positions carry a sub-order to resize. Products, work processes
                // and documents skip straight to the child loop.
                switch(oPPSOrderPos.lComponentPosTypeID)
                {
                    case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent:
                        // A PPSSubOrderID of 0 means there is no sub-order. Otherwise this
                        // position's BaseQuantity becomes the sub-order's new quantity, and
                        // bReduceQuantity tells gbChangePPSOrderQuantity which direction the
                        // change goes.
                        if (oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0) != 0)
                            if (!PPSOrderFunctions.gbChangePPSOrderQuantity(oClientinfo, oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0), oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0), bReduceQuantity))
                            {
                                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Die Positionsmengen können nicht korrigiert werden. (Unterauftrag neu berechnen)."));
                                oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                                return false;
                            }
                        break;
                }

                // The recursion depth equals the depth of the in-memory position tree, and each
                // child call opens and closes its own transaction inside this one.
                foreach(PPSOrderPos oPos in oPPSOrderPos.oPositions)
                {
                    if (!gbRecalcPosQuantity(oClientinfo, oPos))
                    {
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Die Positionsmengen können nicht korrigiert werden. (Position neu berechnen)."));
                        oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                        return false;
                    }
                }

                oClientinfo.oDataConn.gbCommitTrans(oClientinfo);
                return true;
            }
            catch(Exception Ex)
            {
                // An exception rolls back this method's transaction and appends the exception
                // message to the translated text, so the caller sees both.
                oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "unbekannter Fehler beim Neuberechnen der Positionsmengen:") + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Ändert den Mengenfaktor einer Position (Wenn möglich bleibt die Basismenge erhalten.
        /// </summary>
        /// <param name="oClientinfo"></param>
        /// <param name="oPPSOrderPos"></param>
        /// <param name="cComponentPosQuantity"></param>
        /// <returns></returns>
        public static bool gbChangePosComponentQuantity(ClientInfo oClientinfo, PPSOrderPos oPPSOrderPos, Decimal cComponentPosQuantity)
        {
            // Sets a new per-parent factor (ComponentQuantity) and recomputes
            // BaseComponentQuantity. A position with IsQuantityFixed takes the factor as its base
            // value. Any other position takes factor × parent BaseComponentQuantity, or factor × 1
            // at the top level. Example: parent base 4 and new factor 2.5 give
            // BaseComponentQuantity 10. After saving, either the sub-order is resized or every
            // child is rescaled to keep its old ratio, and then mbSetState rebuilds the state
            // quantities.
            Decimal cParentQuantity = 0;
            PPSEnums.wfEnumPPSOrderPosTypes lPosType;
            PPSOrderPositions oPPSOrderPositions = new PPSOrderPositions();
            int lPPSOrderID;
            PPSOrder oPPSOrder;
            bool bReduceQuantity;
            int lMainParentPosID;
            PPSOrderPos oMainParentPos = null;

            try
            {
                oClientinfo.oDataConn.gbBeginTrans(oClientinfo);

                // The order id and the parent id are read from the position as loaded. The order
                // object is needed later only by mbSetState.
                lPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0);
                lMainParentPosID = oPPSOrderPos.oMember.get_lProp("ParentPosID", 0);
                oPPSOrder = new PPSOrder();
                oPPSOrder.bLoad(oClientinfo, lPPSOrderID);

                // baugruppen, arbeitsgänge und positionen
                lPosType = oPPSOrderPos.lComponentPosTypeID;
                // Only the four listed position types may have their quantity changed. Any other
                // type is rolled back with the type number in the message.
                switch(lPosType)
                {
                    case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent:
                    case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct:
                    case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess:
                    case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeDocument:
                        break;
                    default:
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Ändern der Positionsmenge - unzulässiger Positionstyp:") + lPosType.ToString());
                        oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                        return false;
                }

                // ParentPosID 0 marks a position directly under the order. There the parent factor
                // is 1, so the factor and the base value become equal.
                if (lMainParentPosID != 0)
                {
                    oMainParentPos = new PPSOrderPos();
                    oMainParentPos.bLoad(oClientinfo, lMainParentPosID, true);
                    cParentQuantity = oMainParentPos.oMember.get_cProp("BaseComponentQuantity", 0M);
                }
                else
                    cParentQuantity = 1;

                // The old BaseComponentQuantity is captured before it is overwritten, because each
                // child's new factor is its own base value divided by this old value.
                Decimal cMainBaseComponentQuantity = oPPSOrderPos.oMember.get_cProp("BaseComponentQuantity", 0M); ;

                // Compares the current factor with the new one. Example: current 3 and new 2 give
                // true, while equal or larger values give false. The flag sets the order of states
                // in mbSetState and is also passed to the sub-order resize.
                bReduceQuantity = oPPSOrderPos.oMember.get_cProp("ComponentQuantity", 0) > cComponentPosQuantity;

                oPPSOrderPos.oMember.set_Prop("ComponentQuantity", cComponentPosQuantity);
                if (oPPSOrderPos.oMember.get_bProp("IsQuantityFixed",false)) 
                {
                    oPPSOrderPos.oMember.set_Prop("BaseComponentQuantity", cComponentPosQuantity);
                }
                else 
                {
                    oPPSOrderPos.oMember.set_Prop("BaseComponentQuantity", cComponentPosQuantity * cParentQuantity);
                }


                // The position must be saved before the children are processed. Each child call
                // reloads this position from the database through its ParentPosID and reads the
                // new BaseComponentQuantity from there.
                if (!oPPSOrderPos.bSave(oClientinfo, true))
                {
                    oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Die Menge der PPS Auftragsposition kann nicht geändert werden. (Position Speichern)."));
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return false;
                }

                // Mengen in den Unterpositionen ändern (oder Unterauftrag neu erzeugen)
                if (oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0) != 0)
                {
                    // When a sub-order exists, only the sub-order is resized, and the child
                    // positions in oPositions are left as they are.
                    if (!PPSOrderFunctions.gbChangePPSOrderQuantity(oClientinfo, oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0), oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0), bReduceQuantity))
                    {
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Die Menge der PPS Auftragsposition kann nicht geändert werden. (Unterauftrag ändern)."));
                        oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                        return false;
                    }
                }
                else
                {
                    // Mengenfaktoren in den Unterpositionen müssen ggf. än
                    foreach(PPSOrderPos oPos in oPPSOrderPos.oPositions)
                    {
                        // Keeps each child's ratio to this position. Example: old base 8 becomes
                        // 12 and the child's old base is 16, so the child gets factor 2. In the
                        // child call, the reloaded parent base of 12 turns that into a child base
                        // of 24. An old base of 0 raises a DivideByZeroException, and the catch
                        // below rolls back.
                        if (!gbChangePosComponentQuantity(oClientinfo, oPos, oPos.oMember.get_cProp("BaseComponentQuantity", 0)/cMainBaseComponentQuantity))
                        {
                            oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Die Menge der PPS Auftragsposition kann nicht geändert werden. (Unterposition ändern)."));
                            oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                            return false;
                        }
                    }    
                }

                // oMainParentPos is null at the top level, and mbSetState then reads the order's
                // own states. cParentQuantity is the divisor used for every state quantity.
                if (!mbSetState(oClientinfo, oPPSOrder, oPPSOrderPos, oMainParentPos, cParentQuantity, bReduceQuantity))
                {
                    oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Die Menge der PPS Auftragsposition kann nicht geändert werden. (Status setzen)."));
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return false;
                }

                oClientinfo.oDataConn.gbCommitTrans(oClientinfo);
                return true;
            }
            catch(Exception Ex)
            {
                oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Aktualisieren der Menge:") + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes the stock movements of a position and of its whole subtree, depth first. It
        /// opens no transaction of its own and stops at the first failure, so deletions already
        /// made stay in place unless the caller rolls back.
        /// </summary>
        public static bool gbDeletePositionStock(ClientInfo oClientInfo, PPSOrderPos oPPSOrderPos)
        {
            // The movements are found by both the order id and the position id taken from the
            // position's member values.
            if (!PPSOrderConfirmStockFunctions.gbDeleteMovements(oClientInfo, oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0), oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0)))
                return false;

            // Bewegungen in den Unterpositionen löschen
            foreach (PPSOrderPos oPos in oPPSOrderPos.oPositions)
            {
                // Children are handled after their parent and in collection order, and a failing
                // child ends the walk at once.
                if (!gbDeletePositionStock(oClientInfo, oPos))
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Löscht eine PPSOrderPos Position und ihre Unterpositionen
        /// Wenn der Wert bReNumber true ist, wird die Reihenfolge der anderen Positionen danach neu vergeben.
        /// </summary>
        /// <param name="oClientinfo"></param>
        /// <param name="oPPSOrderPos"></param>
        /// <param name="bReNumber"></param>
        /// <returns></returns>
        public static bool gbDeletePosition(ClientInfo oClientinfo, PPSOrderPos oPPSOrderPos, bool bReNumber)
        {
			// Deletes the position's subtree first, then clears state actions, then removes every
			// row keyed by this PPSOrderPosID, and finally deletes the sub-order and renumbers
			// siblings if requested. All of it runs inside one transaction, so a failure at any
			// depth rolls back the whole deletion.
			try
			{
                oClientinfo.oDataConn.gbBeginTrans(oClientinfo);

                // The order id, index and parent id are read before any row is deleted, because
                // the renumbering at the end needs them after the position row is gone.
                int lPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0);
                int lPosIndex = oPPSOrderPos.oMember.get_lProp("PosIndex", 0);
                int lParentPosID = oPPSOrderPos.oMember.get_lProp("ParentPosID", 0);

                foreach (PPSOrderPos oPos in oPPSOrderPos.oPositions)
                {

                    // Each child inherits the parent's Simulated flag before its own deletion, so
                    // a sub-order under the child is deleted with the same simulated setting.
                    oPos.oMember.set_Prop("Simulated", oPPSOrderPos.oMember.get_bProp("Simulated", false));

                    // Children are deleted with renumbering off. Only the outermost call shifts
                    // indexes, and it does so once.
                    if (!gbDeletePosition(oClientinfo, oPos, false))
			        {
                        oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
				        return false;
			        }
		        }

                // State actions are cleared while the position and its state rows still exist.
                if (!PPSOrderPosStateFunctions.gbClearStateAction(oClientinfo, oPPSOrderPos))
                {
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return false;
                }

                // Positionsinformationen ebenfalls löschen
                DataMethods2.glDBDelete(oClientinfo, "tdPPSJournalCosts", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());
                // Each delete is keyed by the same PPSOrderPosID, and the returned counts are not
                // checked, so a table with no matching rows is not an error. Only an exception
                // from a delete reaches the catch.
                DataMethods2.glDBDelete(oClientinfo, "tdPPSJournalStocks", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());
                DataMethods2.glDBDelete(oClientinfo, "tdPPSJournalTimes", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());
                DataMethods2.glDBDelete(oClientinfo, "tdPPSJournalOrderPosStates", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());
                DataMethods2.glDBDelete(oClientinfo, "tdPPSOrderPosCosts", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());
                DataMethods2.glDBDelete(oClientinfo, "tdPPSOrderPosStates", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());
                DataMethods2.glDBDelete(oClientinfo, "tdPPSOrderPosTimes", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());
                DataMethods2.glDBDelete(oClientinfo, "tdPPSOrderPositions", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());
                // Attribute values of positions are stored under entity 11100 with RecordID set to
                // the position id. gbCreatePPSOrderPositionAttributes writes them under the same
                // entity.
                DataMethods2.glDBDelete(oClientinfo, "tdAttributeValues", "EntityID=11100 AND RecordID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());

                // The document-reference type for positions is looked up by entity name. A result
                // of 0 means no such type is configured, and the reference delete is skipped.
                int typeId = DataMethods.glGetDBValue(oClientinfo, "TypeID", "tsDocumentReferenceTypes", "EntityName='PPSOrderPositions'"
                    , 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if(typeId > 0)
                    DataMethods2.glDBDelete(oClientinfo, "tdDocumentReferences", "TypeID=" + typeId + " AND ReferenceID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());

                // The cached switch defaults to -1, so sub-orders are deleted unless a caller has
                // stored 0 under this key. A PPSSubOrderID of 0 or below means there is no
                // sub-order.
                if (oClientinfo.oSessionCache.glGetValue("PPSOrderFunctions", "DeletePPSOrder", "WithSubOrders", -1) != 0 && oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0) > 0)
                {
                    if (!PPSOrderFunctions.gbDeletePPSOrder(oClientinfo, oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0), true, oPPSOrderPos.oMember.get_bProp("Simulated", false)))
                    {
                        oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                        return false;
                    }
                }

                // Only siblings under the same parent in the same order at or after the removed
                // index move down by one. Example: with indexes 1,2,3,4 and index 2 deleted, the
                // rest become 1,2,3. gbReNumberPositions then renumbers the whole order.
                if (bReNumber)
                {
                    // The deleted row is already gone here, so the condition PosIndex >= lPosIndex
                    // only matches the siblings that followed it.
                    DataMethods2.glDBUpdate(oClientinfo, "tdPPSOrderPositions", "PosIndex=PosIndex-1", "ParentPosID=" + lParentPosID.ToString() + " AND PPSOrderID=" + lPPSOrderID.ToString() + " AND PosIndex >= " + lPosIndex.ToString());
                    if (!PPSOrderFunctions.gbReNumberPositions(oClientinfo, lPPSOrderID))
                    {
                        oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                        return false;
                    }
                }
                oClientinfo.oDataConn.gbCommitTrans(oClientinfo);
                return true;
			}
			catch (Exception Ex)
			{
                // The translated text is added before the rollback, so the message is kept even
                // when the rollback itself fails.
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Löschen einer Position:") + Ex.Message);
                oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
				return false;
			}

        }


        /// <summary>
        /// Erzeugt eine neue Position im passenden Typ
        /// Tritt ein Fehler auf, werden Teil-Updates nicht durchgeführt.
        /// </summary>
        /// <param name="oClientinfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="lParentPosID"></param>
        /// <param name="lComponentPosTypeID"></param>
        /// <param name="lReferenceKeyID"></param>
        /// <param name="lReferenceKeyVariantID"></param>
        /// <returns></returns>
        public static bool gbAddNewPosition(ClientInfo oClientinfo, int lPPSOrderID, int lParentPosID,
            int lComponentPosTypeID, int lReferenceKeyID, int lReferenceKeyVariantID)
        {
            // Passing lPosIndex 0 tells goAddNewPosition to append the new position after the last
            // sibling.
            return gbAddNewPosition(oClientinfo, lPPSOrderID, lParentPosID, lComponentPosTypeID, 
                                    lReferenceKeyID, lReferenceKeyVariantID, 0);
        }

        /// <summary>
        /// Boolean wrapper around goAddNewPosition, for callers that do not need the created
        /// object. A null result means failure, and the reason is already in oErrors.
        /// </summary>
        public static bool gbAddNewPosition(ClientInfo oClientinfo, int lPPSOrderID, int lParentPosID, int lComponentPosTypeID, 
            int lReferenceKeyID, int lReferenceKeyVariantID, int lPosIndex)
        {
            PPSOrderPos oPPSOrderPos = goAddNewPosition(oClientinfo, lPPSOrderID, lParentPosID, lComponentPosTypeID,
                                                        lReferenceKeyID, lReferenceKeyVariantID, lPosIndex);
            if (oPPSOrderPos == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Erzeugt eine neue Position im passenden Typ
        /// Gibt nach erfolgreicher Erstellung die neue Position zurück, im Fehlerfall null
        /// </summary>
        /// <param name="oClientinfo"></param>
	    /// <param name="lPPSOrderID"></param>
        /// <param name="lParentPosID"></param>
        /// <param name="lComponentPosTypeID"></param>
        /// <param name="lReferenceKeyID"></param>
        /// <param name="lReferenceKeyVariantID"></param>
        /// <param name="lPosIndex"></param>
        /// <returns></returns>
        public static PPSOrderPos goAddNewPosition(ClientInfo oClientinfo, int lPPSOrderID, int lParentPosID, int lComponentPosTypeID,
            int lReferenceKeyID, int lReferenceKeyVariantID, int lPosIndex)
        {
            // Builds a new position under lParentPosID (0 for the top level) and returns it, or
            // returns null on failure. It loads the main order, derives the quantities from the
            // parent, reserves a sibling index and fills type-specific fields. For a component it
            // also expands the released bill of materials into child positions. It then inserts
            // the position, adds time and cost rows, renumbers, creates confirm entries and sets
            // states.
            PPSOrderPos oPPSOrderPos;
            PPSOrder oMainPPSOrder = new PPSOrder();
            PPSOrderPos oParentPos = null;
            Recordset rsComponent;
            Decimal cBaseQuantity;
            PPSOrderPositions oPPSOrderPositions = new PPSOrderPositions();
            Decimal cParentQuantity, cParentBaseComponentQuantity;
            int lComponentID = 0;

            try
            {
               
                // The order must load before anything else, because its BaseQuantity and states
                // feed every quantity computed below.
                oClientinfo.oDataConn.gbBeginTrans(oClientinfo);

                // Bestimmen des Hauptauftrags
                if (!oMainPPSOrder.bLoad(oClientinfo, lPPSOrderID, true, true))
                {
                    oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Laden Auftrag"));
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return null;
                }
                // Two different parent values are used. cParentBaseComponentQuantity (parent base
                // factor, or 1) scales the new quantities and divides the states. cParentQuantity
                // (the parent's State4, or the order's cState4) is passed only to the
                // confirm-entry creation.
                if (lParentPosID != 0)
                {
                    oParentPos = new PPSOrderPos();
                    oParentPos.bLoad(oClientinfo, lParentPosID, true);
                    cParentBaseComponentQuantity = oParentPos.oMember.get_cProp("BaseComponentQuantity", 0);
                    cParentQuantity = oParentPos.oStates.get_cProp("State4", 0);
                }
                else
                {
                    cParentBaseComponentQuantity = 1;
                    cParentQuantity = oMainPPSOrder.cState4(oClientinfo);
                }

                // The order's BaseQuantity is the divisor for ComponentQuantity just below. A zero
                // value raises an exception there, and the catch rolls back.
                cBaseQuantity = oMainPPSOrder.oMember.get_cProp("BaseQuantity", 0);

                // Position ermitteln und Member zuordnen
                oPPSOrderPos = new PPSOrderPos();
                // Version 0 is a placeholder that the component branch replaces with the version
                // of the released bill of materials.
                oPPSOrderPos.oMember.set_Prop("ReferenceKeyID", lReferenceKeyID);
                oPPSOrderPos.oMember.set_Prop("ReferenceKeyVariantID", lReferenceKeyVariantID);
                oPPSOrderPos.oMember.set_Prop("ReferenceKeyVersionID", 0);

                oPPSOrderPos.oMember.set_Prop("BaseComponentQuantity", cParentBaseComponentQuantity);
                // Example: parent base factor 2 and order BaseQuantity 10 give
                // BaseComponentQuantity 2, ComponentQuantity 0.2 and BaseQuantity 20.
                // UnitConversion starts at 1.
                oPPSOrderPos.oMember.set_Prop("ComponentQuantity", cParentBaseComponentQuantity / cBaseQuantity);
                
                oPPSOrderPos.oMember.set_Prop("BaseQuantity", cParentBaseComponentQuantity * cBaseQuantity);
                oPPSOrderPos.oMember.set_Prop("UnitConversion", 1);

                oPPSOrderPos.oMember.set_Prop("ComponentPosTypeID", lComponentPosTypeID);
                // Index 0 means append. The new index is the largest PosIndex among siblings with
                // the same parent and order, plus 1, read from the cache data source with default
                // 0, so a first child gets 1. A given index instead moves every sibling at or
                // above it up by one. Example: siblings 1,2,3 and insert at 2 give 1,3,4, and the
                // new position takes 2.
                if (lPosIndex == 0)
                    lPosIndex = DataMethods.glGetDBValue(oClientinfo, "max(PosIndex)", "tdPPSOrderPositions", 
                        "ParentPosID=" + lParentPosID.ToString() + " AND PPSOrderID=" + lPPSOrderID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache) + 1;
                else
                    DataMethods2.glDBUpdate(oClientinfo, "tdPPSOrderPositions", "PosIndex=PosIndex+1", "ParentPosID=" + lParentPosID.ToString() + " AND PPSOrderID=" + lPPSOrderID.ToString() + " AND PosIndex >= " + lPosIndex.ToString());

                oPPSOrderPos.oMember.set_Prop("PosIndex", lPosIndex);

                // Branches on the raw type number. The shared enum comparisons further down use
                // the value the position object reports after these fields are set.
                switch (lComponentPosTypeID)
                {
                    case 1: // Baugruppe
                        // Only a bill of materials with Status 1 for the product is accepted. If
                        // several rows match, the first row of the recordset is used.
                        rsComponent = DataMethods.grsGetDBRecordset(oClientinfo, 
                            "*", "tdComponents", "ProductID=" + lReferenceKeyID.ToString() + " AND Status=1", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (rsComponent.EOF)
                        {
                            oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Es konnte keine freigegebene Stücklistenversion gefunden werden"));
                            oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                            return null;
                        }

                        // The units, decimals and version come from the bill-of-materials row, not
                        // from the product.
                        oPPSOrderPos.oMember.set_Prop("BaseUnit", rsComponent.get_Item("BaseUnit").sValue);
                        oPPSOrderPos.oMember.set_Prop("ComponentUnit", rsComponent.get_Item("ComponentUnit").sValue);
                        oPPSOrderPos.oMember.set_Prop("ComponentDecimals", rsComponent.get_Item("ComponentDecimals").lValue);

                        oPPSOrderPos.oMember.set_Prop("ReferenceKeyVersionID", rsComponent.get_Item("VersionID").lValue);
                        // The id is reserved before the insert, so the expansion below can store
                        // it as ParentPosID on each child through oPPSOrderPos.oMember.
                        lComponentID = RecordID.glGetNextRecordID(oClientinfo, "tdPPSOrderPositions");
                        // The expansion reads bill-of-materials rows whose ParentID equals this
                        // member's ComponentPosID. That value is unset here and reads as 0, so the
                        // top-level rows of the bill are expanded. lPosIndex is passed by ref and
                        // continues as the counter for OrderPosIndex.
                        oPPSOrderPos.oMember.set_Prop("PPSOrderPosID", lComponentID);

                        // Positionen zusammenbauen
                        if (!gbCreatePPSOrderPositionsFromComponent(oClientinfo, lPPSOrderID, rsComponent.get_Item("ComponentID").lValue, 
                            oPPSOrderPos.oMember.get_cProp("BaseQuantity",0), cParentBaseComponentQuantity, oPPSOrderPos.oPositions, oPPSOrderPos.oMember, ref lPosIndex, true, oMainPPSOrder))
                        {
                            // The children inserted so far are undone only by this rollback,
                            // because the expansion itself has no transaction.
                            oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Baugruppe"));
                            oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                            return null;
                        }

                        break;
                    case 2: // Artikel
                        // A product position needs an existing product row, and its base unit and
                        // decimals are copied from that row.
                        rsComponent = DataMethods.grsGetDBRecordset(oClientinfo, 
                            "*", "tdProducts", "ProductID=" + lReferenceKeyID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (rsComponent.EOF) 
                        {
                            oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position - Artikel nicht vorhanden:") + lReferenceKeyID.ToString());
                            oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                            return null;
                        }
                        oPPSOrderPos.oMember.set_Prop("BaseUnit", rsComponent.get_Item("BaseUnit").sValue);
                        oPPSOrderPos.oMember.set_Prop("BaseDecimals", rsComponent.get_Item("BaseDecimals").lValue);
                        break;
                    case 3: // Arbeitsgang (Hier wird die Position erst angelegt, damit alle Werte schon vorhanden sind.)
                        oPPSOrderPos.oMember.set_Prop("BaseUnit", "Stk");
                        oPPSOrderPos.oMember.set_Prop("BaseDecimals", 0);
                        break;
                    case 4: // Sonstige Position
                        oPPSOrderPos.oMember.set_Prop("BaseUnit", "Stk");
                        oPPSOrderPos.oMember.set_Prop("BaseDecimals", 0);
                        break;
                    // A type number other than 1 to 4 is accepted only when it exists in
                    // tdComponentPosTypes. Such positions get 0 decimals and a fixed unit text.
                    default:
                        // häää, um was für einen Typ handelt es sich da?
                        if (!DataMethods.gbDBExists(oClientinfo, "*", "tdComponentPosTypes", "ComponentPosTypeID=" + lComponentPosTypeID.ToString()))
                        {
                            oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position - unzulässiger Positionstyp:") + lComponentPosTypeID.ToString());
                            oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                            return null;
                        }
                        oPPSOrderPos.oMember.set_Prop("BaseDecimals", 0);
                        oPPSOrderPos.oMember.set_Prop("BaseUnit", "mal");
                        break;
                }

                // Takes the default external production type configured for this position type,
                // marked with IsDefault -1.
                oPPSOrderPos.oMember.set_Prop("ExternalProduction", DataMethods.glGetDBValue(oClientinfo, "ExternalProductionTypeID", "tdComponentPosExternalProductionTypes", "ComponentPosTypeID=" + lComponentPosTypeID.ToString() + " AND IsDefault=-1"));
                oPPSOrderPos.oMember.set_Prop("PPSOrderID", lPPSOrderID);
                // In this method, the position quantity, unit and decimals always equal the base
                // values, because no unit conversion is applied.
                oPPSOrderPos.oMember.set_Prop("PosQuantity", oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0));
                oPPSOrderPos.oMember.set_Prop("PosUnit", oPPSOrderPos.oMember.get_sProp("BaseUnit", ""));
                oPPSOrderPos.oMember.set_Prop("PosDecimals", oPPSOrderPos.oMember.get_lProp("BaseDecimals", 0));
                // The description comes from msGetDescription. For type 1 it is read again from
                // the released bill of materials.
                oPPSOrderPos.oMember.set_Prop("DescriptionText", msGetDescription(oClientinfo, lComponentPosTypeID, lReferenceKeyID, lReferenceKeyVariantID));
                oPPSOrderPos.oMember.set_Prop("CreationDate", DateTime.Now);
                oPPSOrderPos.oMember.set_Prop("CreationUser", oClientinfo.oClientProperties.sCurrentUser);
                oPPSOrderPos.oMember.set_Prop("ParentPosID", lParentPosID);
                // PosNumber is hierarchical. A parent "3.1" and index 2 give "3.1.2", and a
                // top-level position gets just its index. gbReNumberPositions may rewrite these
                // numbers afterwards.
                if (lParentPosID != 0)
                    oPPSOrderPos.oMember.set_Prop("PosNumber", oParentPos.oMember.get_sProp("PosNumber", "") + "." + oPPSOrderPos.oMember.get_lProp("PosIndex", 0).ToString());
                else
                    oPPSOrderPos.oMember.set_Prop("PosNumber", oPPSOrderPos.oMember.get_lProp("PosIndex", 0));

                // The insert runs after the children were inserted by the expansion, so the
                // children point to the reserved id before this row exists.
                if (!oPPSOrderPos.bInsert(oClientinfo))
                {
                    oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Speichern"));
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return null;
                }


                if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent)
                {
					// Moves every row whose ParentPosID is the reserved id onto the PPSOrderPosID
					// the position holds after insert. If the insert kept the reserved id, the
					// update writes the same value back.
					DataMethods2.glDBUpdate(oClientinfo, "tdPPSOrderPositions", "ParentPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString(), "ParentPosID=" + lComponentID.ToString());
                } 

                // Only work-process positions get time rows copied from their work process.
                if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
                    if (!mbSetTimeValues(oClientinfo, oPPSOrderPos))
                        return null;
                // mbSetCostValues writes rows only for work processes, so for components and
                // products this call adds nothing.
                if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent || 
                    oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess ||
                    oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
                    if (!mbSetCostValues(oClientinfo, oPPSOrderPos))
                        return null;


                // Renumbers the entire order after every insert, so PosNumber values set above can
                // change.
                if (!PPSOrderFunctions.gbReNumberPositions(oClientinfo, lPPSOrderID))
                {
                    oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Neunummerierung)"));
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return null;
                }

                // Confirm entries are sized from the parent's State4 quantity captured earlier,
                // not from the new position's own quantities.
                if (!PPSOrderConfirmFunctions.gbCreatePPSOrderConfirmEntries(oClientinfo, lPPSOrderID, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), cParentQuantity))
                {
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return null;
                }

                // A new position is never treated as a reduction, so mbSetState applies states 1
                // through 5 in ascending order.
                if (!mbSetState(oClientinfo, oMainPPSOrder, oPPSOrderPos, oParentPos, cParentBaseComponentQuantity, false))
                {
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return null;
                }


                oClientinfo.oDataConn.gbCommitTrans(oClientinfo);
                return oPPSOrderPos;
            }
            catch (Exception Ex)
            {
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Unbekannter Fehler beim Einfügen einer neuen Position:") + Ex.Message);
                oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                return null;
            }
        }


        public static bool gbAddNewPositionFromChangeDialog(ClientInfo oClientinfo, int lPPSOrderID, int lParentPosID, int lComponentPosTypeID,
            int lReferenceKeyID, int lReferenceKeyVariantID, int lPosIndex, int lReferenceFixed, DynamicObject oAddParams, bool bTemporary)
        {
            // Variant of goAddNewPosition used when a position is added through a change dialog.
            // For a component, lReferenceFixed -1 or 0 creates a sub-order for the whole order
            // quantity less stock, and other values expand the bill of materials. Products may use
            // a production unit with its conversion factor. bTemporary and oAddParams are passed
            // on to sub-order creation. The method returns true or false instead of the object.
            PPSOrderPos oPPSOrderPos;
            PPSOrder oMainPPSOrder = new PPSOrder();
            PPSOrderPos oParentPos = null;
            Recordset rsComponent;
            Decimal cBaseQuantity;
            PPSOrderPositions oPPSOrderPositions = new PPSOrderPositions();
            Decimal cParentQuantity;
            Decimal cParentBaseComponentQuantity;
            // Starts at 1, and only the product branch may change it through the ref argument of
            // gbConvertToBaseUnit.
            Decimal cBaseQuantityUnitConversion = Decimal.One;
            int lComponentID = 0;

            try
            {
               
                // Every exit below pairs this begin with a commit or rollback, except the two
                // early returns after the time and cost calls.
                oClientinfo.oDataConn.gbBeginTrans(oClientinfo);

                // Bestimmen des Hauptauftrags
                if (!oMainPPSOrder.bLoad(oClientinfo, lPPSOrderID, true, true))
                {
                    oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Laden Auftrag"));
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return false;
                }
                // The parent values are derived exactly as in goAddNewPosition. cParentQuantity
                // goes only to the confirm entries, and cParentBaseComponentQuantity is the state
                // divisor.
                if (lParentPosID != 0)
                {
                    oParentPos = new PPSOrderPos();
                    oParentPos.bLoad(oClientinfo, lParentPosID, true);
                    cParentBaseComponentQuantity = oParentPos.oMember.get_cProp("BaseComponentQuantity", 0);
                    cParentQuantity = oParentPos.oStates.get_cProp("State4", 0);
                }
                else
                {
                    cParentBaseComponentQuantity = 1;
                    cParentQuantity = oMainPPSOrder.cState4(oClientinfo);
                }

                cBaseQuantity = oMainPPSOrder.oMember.get_cProp("BaseQuantity", 0);

                // Position ermitteln und Member zuordnen
                oPPSOrderPos = new PPSOrderPos();
                oPPSOrderPos.oMember.set_Prop("ReferenceKeyID", lReferenceKeyID);
                oPPSOrderPos.oMember.set_Prop("ReferenceKeyVariantID", lReferenceKeyVariantID);
                oPPSOrderPos.oMember.set_Prop("ReferenceKeyVersionID", 0);

                oPPSOrderPos.oMember.set_Prop("BaseComponentQuantity", cParentBaseComponentQuantity * oPPSOrderPos.oMember.get_cProp("ComponentQuantity", 0));
                
                // BaseQuantity = BaseComponentQuantity × order BaseQuantity × conversion. The
                // conversion is still 1 here, and the product branch applies its factor
                // afterwards.
                oPPSOrderPos.oMember.set_Prop("BaseQuantity", oPPSOrderPos.oMember.get_cProp("BaseComponentQuantity", 0) * cBaseQuantity * cBaseQuantityUnitConversion);
                oPPSOrderPos.oMember.set_Prop("UnitConversion", cBaseQuantityUnitConversion);

                oPPSOrderPos.oMember.set_Prop("ComponentPosTypeID", lComponentPosTypeID);
                // The index is reserved the same way as in goAddNewPosition: max + 1 for 0,
                // otherwise later siblings are shifted up by one.
                if (lPosIndex == 0)
                    lPosIndex = DataMethods.glGetDBValue(oClientinfo, "max(PosIndex)", "tdPPSOrderPositions",
                        "ParentPosID=" + lParentPosID.ToString() + " AND PPSOrderID=" + lPPSOrderID.ToString(), 0,
                        dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache) + 1;
                else
                    DataMethods2.glDBUpdate(oClientinfo, "tdPPSOrderPositions", "PosIndex=PosIndex+1", 
                        "ParentPosID=" + lParentPosID.ToString() + " AND PPSOrderID=" + lPPSOrderID.ToString() + " AND PosIndex >= " + lPosIndex.ToString());
                oPPSOrderPos.oMember.set_Prop("PosIndex", lPosIndex);

                oPPSOrderPos.oMember.set_Prop("ParentPosID", lParentPosID);
                // PosNumber is set before the type switch, because the sub-order update in the
                // component branch copies it into OrderPosPrefix.
                if (lParentPosID != 0)
                    oPPSOrderPos.oMember.set_Prop("PosNumber", oParentPos.oMember.get_sProp("PosNumber", "") + "." + oPPSOrderPos.oMember.get_lProp("PosIndex", 0).ToString());
                else
                    oPPSOrderPos.oMember.set_Prop("PosNumber", oPPSOrderPos.oMember.get_lProp("PosIndex", 0));

                switch(lComponentPosTypeID)
                {
                    case 1: // Baugruppe
                        // As in goAddNewPosition, only a released bill of materials (Status 1) is
                        // accepted, and its first row is used.
                        rsComponent = DataMethods.grsGetDBRecordset(oClientinfo,
                            "*", "tdComponents", "ProductID=" + lReferenceKeyID.ToString() + " AND Status=1", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (rsComponent.EOF)
                        {
                            oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Es konnte keine freigegebene Stücklistenversion gefunden werden"));
                            oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                            return false;
                        }

                        // Unlike goAddNewPosition, BaseDecimals is taken from the product that the
                        // bill of materials belongs to.
                        int lCompBaseDecimals = DataMethods.glGetDBValue(oClientinfo, "BaseDecimals", "tdProducts", "ProductID=" + rsComponent.get_Item("ProductID").lValue.ToString());

                        oPPSOrderPos.oMember.set_Prop("BaseUnit", rsComponent.get_Item("BaseUnit").sValue);
                        oPPSOrderPos.oMember.set_Prop("BaseDecimals", lCompBaseDecimals);
                        oPPSOrderPos.oMember.set_Prop("ComponentUnit", rsComponent.get_Item("ComponentUnit").sValue);
                        oPPSOrderPos.oMember.set_Prop("ComponentDecimals", rsComponent.get_Item("ComponentDecimals").lValue);

                        //Konfigurationsdefaults werden mit Reset nicht gesetzt, wenn kein eigener wert gefunden wird, wird versucht den default wert aus der Property zu bholen.
                        if (oAddParams.bPropExists("KeepTogetherState2"))
                        {
                            // Each of KeepTogetherState2 to 5 takes the dialog value when
                            // oAddParams has it. Otherwise it falls back to the PPS property of
                            // that name for the main order's PPSOrderConfigID, with default 0.
                            oPPSOrderPos.oMember.set_Prop("KeepTogetherState2", oAddParams.get_lProp("KeepTogetherState2", 0));
                        }
                        else
                        {
                            oPPSOrderPos.oMember.set_Prop("KeepTogetherState2", PPSOrderFunctions.glGetPPSProperty(oClientinfo, "KeepTogetherState2", 0, oMainPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0)));
                        }

                        if (oAddParams.bPropExists("KeepTogetherState3"))
                        {
                            oPPSOrderPos.oMember.set_Prop("KeepTogetherState3", oAddParams.get_lProp("KeepTogetherState3", 0));
                        }
                        else
                        {
                            oPPSOrderPos.oMember.set_Prop("KeepTogetherState3", PPSOrderFunctions.glGetPPSProperty(oClientinfo, "KeepTogetherState3", 0, oMainPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0)));
                        }

                        if (oAddParams.bPropExists("KeepTogetherState4"))
                        {
                            oPPSOrderPos.oMember.set_Prop("KeepTogetherState4", oAddParams.get_lProp("KeepTogetherState4", 0));
                        }
                        else
                        {
                            oPPSOrderPos.oMember.set_Prop("KeepTogetherState4", PPSOrderFunctions.glGetPPSProperty(oClientinfo, "KeepTogetherState4", 0, oMainPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0)));
                        }

                        if (oAddParams.bPropExists("KeepTogetherState5"))
                        {
                            oPPSOrderPos.oMember.set_Prop("KeepTogetherState5", oAddParams.get_lProp("KeepTogetherState5", 0));
                        }
                        else
                        {
                            oPPSOrderPos.oMember.set_Prop("KeepTogetherState5", PPSOrderFunctions.glGetPPSProperty(oClientinfo, "KeepTogetherState5", 0, oMainPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0)));
                        }

                        // When the bill has a component unit, BaseComponentQuantity is replaced by
                        // the base-unit amount of one component unit, as written by the conversion
                        // into the ref variable. That variable starts at 0.
                        if (rsComponent.get_Item("ComponentUnit").sValue.bIsNotNullOrEmpty())
                        {
                            decimal cBaseComponentQuantity = 0;
                            ProductUnit.gbConvertToBaseUnit(oClientinfo, 1, rsComponent.get_Item("ComponentUnit").sValue, lReferenceKeyID, ref cBaseComponentQuantity);
                            oPPSOrderPos.oMember.set_Prop("BaseComponentQuantity", cBaseComponentQuantity);
                        }
                        

                        oPPSOrderPos.oMember.set_Prop("ReferenceKeyVersionID", rsComponent.get_Item("VersionID").lValue);

                        // The id is reserved before insert, as in goAddNewPosition, so children or
                        // the sub-order can refer to it.
                        lComponentID = RecordID.glGetNextRecordID(oClientinfo, "tdPPSOrderPositions");
                        oPPSOrderPos.oMember.set_Prop("PPSOrderPosID", lComponentID);


                        // Positionen zusammenbauen
                        if (lReferenceFixed == -1 || lReferenceFixed == 0)
                        {
                            // For -1 and 0, no child positions are expanded. The component is
                            // covered by a single sub-order whose size is the order's BaseQuantity
                            // less stock, as chosen by the reduce-quantity type.
                            int lReduceQuantityType;
                            Decimal cQuantity = cBaseQuantity;
                            Decimal cStock = 0;

                            // -1 reads the type configured for standard components, and 0 reads
                            // the type for changed components, both from oAddParams with default
                            // 0.
                            if (lReferenceFixed == -1)
                                lReduceQuantityType = oAddParams.get_lProp("ReduceQuantityTypeStandardComponents", 0);
                            else
                                lReduceQuantityType = oAddParams.get_lProp("ReduceQuantityTypeChangedComponents", 0);

                            // Type 1 subtracts nothing. Type 2 subtracts physical stock and type 3
                            // available stock of the bill's product, variant and base unit. Type 4
                            // sets the quantity to 0, so no sub-order is made. Any other value
                            // behaves like type 1.
                            switch(lReduceQuantityType)
                            {
                                case 1:
                                    lReduceQuantityType = 1;
                                    cStock = 0;
                                    break;
                                case 2:
                                    lReduceQuantityType = 2;
                                    cStock = StockProductInfo.gcGetProductStock(oClientinfo, rsComponent.get_Fields("ProductID").lValue, rsComponent.get_Fields("VariantID").lValue, rsComponent.get_Fields("BaseUnit").sValue);
                                    break;
                                case 3:
                                    lReduceQuantityType = 3;
                                    cStock = StockProductInfo.gcGetProductAvailableStock(oClientinfo, rsComponent.get_Fields("ProductID").lValue, rsComponent.get_Fields("VariantID").lValue, rsComponent.get_Fields("BaseUnit").sValue);
                                    break;
                                case 4:
                                    lReduceQuantityType = 4;
                                    cQuantity = 0;
                                    cStock = 0;
                                    break;
                            }

                            // Stays 0 when the quantity is not positive or glCreatePPSOrder
                            // returns 0, and then PPSSubOrderID is left unset.
                            int lSubOrder = 0;

                            //Menge einbuchen, wenn kein Unterauftrag angelegt wird.
                            cQuantity = cQuantity - cStock;
                            // The quantity is limited to the range 0 to BaseQuantity. Example:
                            // base 10 and stock 4 give 6. Stock 12 gives -2, which becomes 0, so
                            // no sub-order is created.
                            if (cQuantity <= 0) cQuantity = 0;

                            if(cQuantity > cBaseQuantity)
                                cQuantity = cBaseQuantity;

                            if(cQuantity > 0)
                            {
                                // Unterauftrag anlegen
                                PPSOrder oParentPPSOrder = new PPSOrder(); 
                                // The new sub-order's parent object is the main order at the top
                                // of the chain, resolved from lPPSOrderID.
                                oParentPPSOrder.bLoad(oClientinfo, PPSOrderFunctions.glGetMainPPSOrderID(oClientinfo, lPPSOrderID));
                                // The sub-order is built from the bill's ComponentID in the bill's
                                // base unit. The new position object is passed so the sub-order
                                // can refer back to it.
                                lSubOrder = PPSOrderFunctions.glCreatePPSOrder(oClientinfo, rsComponent.get_Item("ComponentID").lValue,
                                    cQuantity, rsComponent.get_Item("BaseUnit").sValue, lPPSOrderID, bTemporary, oAddParams, oParentPPSOrder, oPPSOrderPos);
                            }

                            if(lSubOrder > 0)
                            {
                                oPPSOrderPos.oMember.set_Prop("PPSSubOrderID", lSubOrder);
                                // The SQL text evaluates the level in the database. Example: a
                                // main order at OrderSubLevel 2 produces "OrderSubLevel=2+1", so
                                // the sub-order gets level 3. The prefix is this position's
                                // PosNumber, quoted through gsStr2Sql. MainSalesOrderPosID is the
                                // SalesOrderPosID of the sub-order's main order.
                                DataMethods2.glDBUpdate(oClientinfo, "tdPPSOrders",
                                    "OrderSubLevel=" + oMainPPSOrder.oMember.get_lProp("OrderSubLevel", 0).ToString() + "+1" + 
                                    ",OrderPosPrefix=" + DataTools.gsStr2Sql(oPPSOrderPos.oMember.get_sProp("PosNumber", "")) + 
                                    ",MainPPSOrderID=" + PPSOrderFunctions.glGetMainPPSOrderID(oClientinfo, lSubOrder) + 
                                    ",MainSalesOrderPosID=" + DataMethods.glGetDBValue(oClientinfo, "SalesOrderPosID", "tdPPSOrders", "PPSOrderID=" + PPSOrderFunctions.glGetMainPPSOrderID(oClientinfo, lSubOrder)), "PPSOrderID=" + lSubOrder.ToString());
                            }

                        }
                        else if (!gbCreatePPSOrderPositionsFromComponent(oClientinfo, lPPSOrderID, rsComponent.get_Item("ComponentID").lValue,
                            oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0), 1, oPPSOrderPos.oPositions, oPPSOrderPos.oMember, ref lPosIndex, true, oMainPPSOrder))
                        {
                            // Reached when the expansion for any other lReferenceFixed value
                            // fails. That expansion passes factor 1 instead of the parent's base
                            // factor and uses the top-level bill rows, because ComponentPosID is
                            // unset on this member.
                            oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Baugruppe"));
                            oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                            return false;
                        }

                        // The dialog's choice is stored on the position, so the way the component
                        // was resolved stays readable later.
                        oPPSOrderPos.oMember.set_Prop("ReferenceIsFixed", lReferenceFixed);
                        break;
                    case 2: // Artikel
                        int lProductId = lReferenceKeyID;
                        rsComponent = DataMethods.grsGetDBRecordset(oClientinfo, 
                            "*", "tdProducts", "ProductID=" + lProductId.ToString() + "", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        if (rsComponent.EOF) 
                        {
                            oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position - Artikel nicht vorhanden:") + lReferenceKeyID.ToString());
                            oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                            return false;
                        }
                        // The production unit becomes the position unit, with the base unit as
                        // fallback when it is empty. The position decimals start equal to the base
                        // decimals.
                        string sPosUnit = rsComponent.get_Item("ProductionUnit").sValue;
                        string sBaseUnit = rsComponent.get_Item("BaseUnit").sValue;
                        int lBaseDecimals = rsComponent.get_Item("BaseDecimals").lValue;
                        int lPosDecimals = lBaseDecimals;
                        Decimal cTempUnitConversion = Decimal.One;

                        if (string.IsNullOrEmpty(sPosUnit))
                        {
                            sPosUnit = sBaseUnit;
                        }

                        if(sBaseUnit != sPosUnit)
                        {
                            // The conversion fills the factor, base unit and base decimals through
                            // ref arguments. On success, the decimals of the production unit come
                            // from tdProductUnits. On failure, the position falls back to the base
                            // unit with factor 1.
                            bool bConverted = ProductUnit.gbConvertToBaseUnit(oClientinfo, 1, sPosUnit, lProductId, ref cTempUnitConversion, ref sBaseUnit, ref cBaseQuantityUnitConversion, ref lBaseDecimals, true);
                            if(bConverted)
                            {
                                lPosDecimals = DataMethods.glGetDBValue(oClientinfo, "UnitDecimals", "tdProductUnits", "ProductID=" + lProductId + " AND Unit=" + sPosUnit.gs2Sql());
                            }
                            else
                            {
                                sPosUnit = sBaseUnit;
                                cTempUnitConversion = 1;
                                cBaseQuantityUnitConversion = 1;
                            }
                        }

                        // A factor of 0 would zero BaseQuantity just below, so it is normalized to
                        // 1.
                        if(cBaseQuantityUnitConversion == 0)
                        {
                            cBaseQuantityUnitConversion = 1;
                        }

                        oPPSOrderPos.oMember.set_Prop("BaseUnit", sBaseUnit);
                        oPPSOrderPos.oMember.set_Prop("BaseDecimals", lBaseDecimals);
                        oPPSOrderPos.oMember.set_Prop("PosUnit", sPosUnit);
                        oPPSOrderPos.oMember.set_Prop("UnitConversion", cBaseQuantityUnitConversion);
                        // Example: factor 2.5 and a BaseQuantity of 4 give 10, and UnitConversion
                        // stores the 2.5 next to it.
                        oPPSOrderPos.oMember.set_Prop("BaseQuantity", oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0) * cBaseQuantityUnitConversion);
                        oPPSOrderPos.oMember.set_Prop("PosDecimals", lPosDecimals);
                        break;
                    case 3: // Arbeitsgang (Hier wird die Position erst angelegt, damit alle Werte schon vorhanden sind.)
                        oPPSOrderPos.oMember.set_Prop("BaseUnit", "Stk");
                        oPPSOrderPos.oMember.set_Prop("BaseDecimals", 0);
                        break;
                    case 4: // Sonstige Position
                        oPPSOrderPos.oMember.set_Prop("BaseUnit", "Stk");
                        oPPSOrderPos.oMember.set_Prop("BaseDecimals", 0);
                        break;
                    default:
                        // häää, um was für einen Typ handelt es sich da?
                        if (!DataMethods.gbDBExists(oClientinfo, "*", "tdComponentPosTypes", "ComponentPosTypeID=" + lComponentPosTypeID.ToString()))
                        {
                            oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position - unzulässiger Positionstyp:") + lComponentPosTypeID.ToString());
                            oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                            return false;
                        }
                        oPPSOrderPos.oMember.set_Prop("BaseDecimals", 0);
                        oPPSOrderPos.oMember.set_Prop("BaseUnit", "mal");
                        break;
                }

                oPPSOrderPos.oMember.set_Prop("ExternalProduction", DataMethods.glGetDBValue(oClientinfo, "ExternalProductionTypeID", "tdComponentPosExternalProductionTypes", "ComponentPosTypeID=" + lComponentPosTypeID.ToString() + " AND IsDefault=-1"));
                oPPSOrderPos.oMember.set_Prop("PPSOrderID", lPPSOrderID);
                // PosQuantity always copies the converted BaseQuantity, and only the unit and
                // decimals may differ from the base.
                oPPSOrderPos.oMember.set_Prop("PosQuantity", oPPSOrderPos.oMember.get_cProp("BaseQuantity", 0));
                // The unit is filled from the base only when empty, so the production unit set by
                // the product branch is kept.
                if (oPPSOrderPos.oMember.get_sProp("PosUnit", "").bIsNullOrEmpty())
                {
                    oPPSOrderPos.oMember.set_Prop("PosUnit", oPPSOrderPos.oMember.get_sProp("BaseUnit", ""));
                    oPPSOrderPos.oMember.set_Prop("PosDecimals", oPPSOrderPos.oMember.get_lProp("BaseDecimals", 0));
                }
                oPPSOrderPos.oMember.set_Prop("DescriptionText", msGetDescription(oClientinfo, lComponentPosTypeID, lReferenceKeyID, lReferenceKeyVariantID));
                oPPSOrderPos.oMember.set_Prop("CreationDate", DateTime.Now);
                oPPSOrderPos.oMember.set_Prop("CreationUser", oClientinfo.oClientProperties.sCurrentUser);

                if (!oPPSOrderPos.bInsert(oClientinfo))
                {
                    oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Speichern"));
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return false;
                }


                // Same re-pointing of children as in goAddNewPosition. In the sub-order path no
                // child positions were inserted, so the update matches no rows.
                if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent)
                {
                    DataMethods2.glDBUpdate(oClientinfo, "tdPPSOrderPositions"
                        , "ParentPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString()
                        , "ParentPosID=" + lComponentID.ToString());
                }

                if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
                    if (!mbSetTimeValues(oClientinfo, oPPSOrderPos))
                        return false;
                if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent ||
                    oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess ||
                    oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
                    if (!mbSetCostValues(oClientinfo, oPPSOrderPos))
                        return false;


                if (!PPSOrderFunctions.gbReNumberPositions(oClientinfo, lPPSOrderID))
                {
                    oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Neunummerierung)"));
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return false;
                }

                // The steps from here to the commit mirror goAddNewPosition: confirm entries are
                // sized from the parent's State4, and states are applied in ascending order.
                if (!PPSOrderConfirmFunctions.gbCreatePPSOrderConfirmEntries(oClientinfo, lPPSOrderID, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), cParentQuantity))
                {
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return false;
                }

                if (!mbSetState(oClientinfo, oMainPPSOrder, oPPSOrderPos, oParentPos, cParentBaseComponentQuantity, false))
                {
                    oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                    return false;
                }


                oClientinfo.oDataConn.gbCommitTrans(oClientinfo);
                return true;
            }
            catch (Exception Ex)
            {
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Unbekannter Fehler beim Einfügen einer neuen Position:") + Ex.Message);
                oClientinfo.oDataConn.gbRollbackTrans(oClientinfo);
                return false;
            }
        }


        public static bool gbAddPositionTime(ClientInfo oClientinfo, int lPPSOrderPosID, int lTimeTypeID)
        {
            // Shortcut that inserts a time of value 1 with unit "m" for the given time type.
            return gbAddPositionTime(oClientinfo, lPPSOrderPosID, lTimeTypeID, 1, "m");
        }

        /// <summary>
        /// Inserts one time row for a position with no transaction of its own. A failed insert adds
        /// a translated message and returns false.
        /// </summary>
        public static bool gbAddPositionTime(ClientInfo oClientinfo, int lPPSOrderPosID, int lTimeTypeID, Decimal cTimeValue, string sTimeUnit)
        {
            PPSOrderPosTime oPosTime = new PPSOrderPosTime();
            oPosTime.oMember.set_Prop("TimeTypeID", lTimeTypeID);
            oPosTime.oMember.set_Prop("PPSOrderPosID", lPPSOrderPosID);
            oPosTime.oMember.set_Prop("TimeValue", cTimeValue);
            oPosTime.oMember.set_Prop("TimeUnit", sTimeUnit);
            if (!oPosTime.bInsert(oClientinfo))
            {
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Die Positionszeit konnte nicht eingefügt werden."));
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Deletes all time rows of a position. A position without times is not an error, and only
        /// an exception returns false.
        /// </summary>
        public static bool gbDeletePositionTimes(ClientInfo oClientinfo,int lPPSOrderPosID)
        {
            try
            {
                DataMethods2.glDBDelete(oClientinfo, "tdPPSOrderPosTimes", "PPSOrderPosID=" + lPPSOrderPosID.ToString());
                return true;

            }
            catch(Exception Ex)
            {
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Unerwarteter Fehler beim Löschen der Positionszeit:") + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes a single time row by its own id. It returns true even when no row matched.
        /// </summary>
        public static bool gbDeletePositionTime(ClientInfo oClientinfo, int lPPSOrderPosTimeID)
        {
            try
            {
                DataMethods2.glDBDelete(oClientinfo, "tdPPSOrderPosTimes", "PPSOrderPosTimeID=" + lPPSOrderPosTimeID.ToString());
                return true;

            }
            catch (Exception Ex)
            {
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Unerwarteter Fehler beim Löschen der Positionszeit:") + Ex.Message);
                return false;
            }
        }

        public static bool gbAddPositionCost(ClientInfo oClientinfo, int lPPSOrderPosID, int lCostTypeID)
        {
            // Shortcut that inserts a cost of value 1 for the given cost type.
            return gbAddPositionCost(oClientinfo, lPPSOrderPosID, lCostTypeID, 1);
        }

        /// <summary>
        /// Inserts one cost row for a position, with no transaction, reporting a failed insert
        /// through oErrors.
        /// </summary>
        public static bool gbAddPositionCost(ClientInfo oClientinfo, int lPPSOrderPosID, int lCostTypeID, Decimal cCostValue)
        {
            PPSOrderPosCost oPosCost = new PPSOrderPosCost();
            oPosCost.oMember.set_Prop("CostTypeID", lCostTypeID);
            oPosCost.oMember.set_Prop("PPSOrderPosID", lPPSOrderPosID);
            oPosCost.oMember.set_Prop("CostValue", cCostValue);
            if (!oPosCost.bInsert(oClientinfo))
            {
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Die Positionskosten konnten nicht eingefügt werden."));
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Deletes a single cost row by its own id, and only an exception counts as failure.
        /// </summary>
        public static bool gbDeletePositionCost(ClientInfo oClientinfo, int lPPSOrderPosCostID)
        {
            try
            {
                DataMethods2.glDBDelete(oClientinfo, "tdPPSOrderPosCosts", "PPSOrderPosCostID=" + lPPSOrderPosCostID.ToString());
                return true;

            }
            catch (Exception Ex)
            {
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Unerwarteter Fehler beim Löschen der Positionskosten:") + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes every cost row of a position, as gbRefreshPosCosts needs before rebuilding them.
        /// </summary>
        public static bool gbDeletePositionCosts(ClientInfo oClientinfo, int lPPSOrderPosID)
        {
            try
            {
                DataMethods2.glDBDelete(oClientinfo, "tdPPSOrderPosCosts", "PPSOrderPosID=" + lPPSOrderPosID.ToString());
                return true;

            }
            catch (Exception Ex)
            {
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Unerwarteter Fehler beim Löschen der Positionskosten:") + Ex.Message);
                return false;
            }
        }



        /// <summary>
        /// Copies attribute values from the record under entity 2510 to the position under entity
        /// 11100. Only attribute names registered for both entities are copied. The method always
        /// returns true, and the results of the individual set calls are not checked.
        /// </summary>
        public static bool gbCreatePPSOrderPositionAttributes(ClientInfo oClientInfo, int lPPSOrderPosID)
        {
            // lWorkProcessID holds the position's ComponentPosID. A missing row or a value of 0
            // means there is no source record, and the method succeeds without copying.
            int lWorkProcessID = DataMethods.glGetDBValue(oClientInfo, "ComponentPosID", "tdPPSOrderPositions", "PPSOrderPosID=" + lPPSOrderPosID.ToString());
            if (lWorkProcessID == 0)
                return true;

            // The self-join on tdAttributeTargets keeps names that have a target row for both
            // entities, so attributes defined for only one side are ignored.
            Recordset rsAttr = DataMethods.grsGetDBRecordset(oClientInfo,
            "AttributeName", "tdAttributes",
            "AttributeName IN (SELECT at1.AttributeName FROM tdAttributeTargets at1 INNER JOIN tdAttributeTargets at2 ON at1.AttributeName=at2.AttributeName AND at1.AttributeEntity=2510 AND at2.AttributeEntity=11100)");
            while (!rsAttr.EOF)
            {
                object oValue = AttributeFields.gvntGetAttributeValue(oClientInfo, 2510, lWorkProcessID, rsAttr.get_Item(0).sValue);

                // Values whose string form is empty are skipped, so an empty source value never
                // overwrites an existing position attribute.
                if (DataTypeFunctions.gsCStr(oValue).bIsNotNullOrEmpty())
                    AttributeFields.gbSetAttributeValue(oClientInfo, 11100, lPPSOrderPosID, rsAttr.get_Item(0).sValue, oValue);
                rsAttr.MoveNext();
            }

            return true;

        }


        /// <summary>
        /// Expands one level of a bill of materials into order positions and recurses for deeper
        /// levels. Rows whose ParentID equals the parent member's ComponentPosID are read in
        /// PosIndex order and become one inserted position each, added to oPositions.
        /// Sub-assemblies get a sub-order instead of children. The method opens no transaction, so
        /// a false or exception result relies on the caller's rollback.
        /// </summary>
        public static bool gbCreatePPSOrderPositionsFromComponent(ClientInfo oclientinfo, int lPPSOrderID, int lComponentID, Decimal cParentBaseQuantity, Decimal cBaseComponentQuantity,
            PPSOrderPositions oPositions, DynamicObject oParentMember, ref int lLastOrderPosIndex, bool bSetNoStartState, PPSOrder oMainPPSOrder)
        {
            try
            {
                Recordset rsNewPositions;
                Recordset rsSource;
                PPSOrderPos oNewOrderPos;
                int lRefVariantID;

                rsSource = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdComponentPos",
                    "ComponentID=" + lComponentID.ToString() + " and ParentID=" + oParentMember.get_lProp("ComponentPosID", 0).ToString(), "", "PosIndex",
                    dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // The condition 1=2 returns no rows. The recordset is used only for the column
                // list of tdPPSOrderPositions, which drives the field copy below.
                rsNewPositions = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdPPSOrderPositions", "1=2", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                
                // Cache füllen
                if (!oclientinfo.oSessionCache.gbExistsValue("PPSOrders", "Integer", "PPSVariantMatching_" + lPPSOrderID.ToString()))
                    oclientinfo.oSessionCache.gbSetValue("PPSOrders", "Integer", "PPSVariantMatching_" + lPPSOrderID.ToString(), DataMethods.glGetDBValue(oclientinfo, "PPSVariantMatching", "tdPPSOrders", "PPSOrderID=" + lPPSOrderID.ToString()));
                // PPSVariantMatching is read from the database once per order and session and then
                // served from the cache. A nonzero value turns on variant matching for rows whose
                // type has variants.
                bool bRefVariant = oclientinfo.oSessionCache.glGetValue("PPSOrders", "Integer", "PPSVariantMatching_" + lPPSOrderID.ToString()) != 0;

                // A type of 0 means no document-reference type exists for positions, and the
                // picture copy further down is then skipped.
                int lRefAttrEntity = DataMethods.glGetDBValue(oclientinfo, "TypeID", "tsDocumentReferenceTypes", "EntityName='PPSOrderPositions'"
                    , 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                while (!rsSource.EOF)
                {
                    oNewOrderPos = new PPSOrderPos();
                    // The variant is captured before the match below may overwrite the recordset
                    // field. mlGetReleasedComponent later uses this captured value.
                    lRefVariantID = rsSource.get_Item("ReferenceKeyVariantID").lValue;

                    // Matching applies only when it is enabled, the row's type has HasVariants
                    // set, and the referenced product has a dimension flagged in the column
                    // Mandetory. The order's VariantID is then mapped to a variant of the
                    // referenced product.
                    if (bRefVariant && DataMethods.gbDBExists(oclientinfo, "*", "tdComponentPosTypes", "HasVariants<>0 AND ComponentPosTypeID=" + rsSource.get_Item("ComponentPosTypeID").lValue.ToString()))
                    {
                        // Variante übergeben oder suchen
                        if (DataMethods.gbDBExists(oclientinfo, "*", "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID", "d.Mandetory=-1 AND pd.ProductID=" + rsSource.get_Item("ReferenceKeyID").lValue.ToString()))
                        {
                            int lVariantID = DataMethods.glGetDBValue(oclientinfo, "VariantID", "tdPPSOrders", "PPSOrderID=" + lPPSOrderID.ToString());
                            int lMatchedVariant = ComponentFunctions.glGetVariantID(oclientinfo, lVariantID, rsSource.get_Item("ReferenceKeyID").lValue, lRefVariantID);
                            if (lMatchedVariant <= 0)
                            {
                                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Artikelvariante konnte nicht bestimmt werden"));
                                return false;
                            }

                            // The matched variant is written back into the source row, so the
                            // column copy below and the sub-order parameters use it.
                            rsSource.get_Item("ReferenceKeyVariantID").Value = lMatchedVariant;
                        }
                    }

                    // Nun die Eigenschaften zuordnen
                    foreach (Field oField in rsNewPositions.Fields)
                    {
                        // Columns present in both tables are copied as strings, except the
                        // creation columns and Quantity, which are set explicitly. PosIndex
                        // arrives this way, and PosNumber below depends on it.
                        if (oField.Name != "CreationDate" && oField.Name != "CreationUser" && oField.Name != "Quantity")
                        {
                            if (rsSource.Fields.get_bItemExists(oField.Name))
                                oNewOrderPos.oMember.set_Prop(oField.Name, rsSource.get_Fields(oField.Name).sValue);
                        }
                    }
                    oNewOrderPos.oMember.set_Prop("CreationDate", DateTime.Now);
                    oNewOrderPos.oMember.set_Prop("CreationUser", oclientinfo.oClientProperties.sCurrentUser);
                    // The parent is identified by its PPSOrderPosID. For the first level this is
                    // the id that goAddNewPosition reserved before insert.
                    oNewOrderPos.oMember.set_Prop("ParentPosID", oParentMember.get_lProp("PPSOrderPosID", 0));
                    oNewOrderPos.oMember.set_Prop("IsQuantityFixed", rsSource.get_Item("IsQuantityFixed").lValue);
                    
                    // Example: parent BaseQuantity 20 and bill Quantity 3 give PosQuantity 60,
                    // while a fixed-quantity row keeps 3.
                    if (oNewOrderPos.oMember.get_bProp("IsQuantityFixed", false)) 
                    {
                        oNewOrderPos.oMember.set_Prop("PosQuantity", rsSource.get_Fields("Quantity").cValue);
                    }
                    else 
                    {
                        oNewOrderPos.oMember.set_Prop("PosQuantity", cParentBaseQuantity * rsSource.get_Fields("Quantity").cValue);
                    }

                    // The RoundBaseComponentQuantity setting is read once per session and cached.
                    // It is stored under the "Boolean" key but read back as an integer.
                    if(!oclientinfo.oSessionCache.gbExistsValue("PPSOrderPosFunctions", "Boolean", "RoundParent"))
                    {
                        int lRound = DataMethods.glGetDBValue(oclientinfo, "PropertyValue", "tdPPSGeneralProperties", "PropertyName='RoundBaseComponentQuantity'");
                        oclientinfo.oSessionCache.gbSetValue("PPSOrderPosFunctions", "Boolean", "RoundParent", lRound);
                    }

                    if (oNewOrderPos.oMember.get_bProp("IsQuantityFixed", false))
                    {
                        oNewOrderPos.oMember.set_Prop("BaseComponentQuantity", rsSource.get_Fields("Quantity").cValue);
                    }
                    else
                    {
                        // When rounding is on, the product is rounded mathematically to 4
                        // decimals. Example: 1/3 × 2 = 0.666666… is stored as 0.6667, and without
                        // rounding it is stored unrounded.
                        if (oclientinfo.oSessionCache.glGetValue("PPSOrderPosFunctions", "Boolean", "RoundParent", 0) != 0)
                            oNewOrderPos.oMember.set_Prop("BaseComponentQuantity",
                                DataTypeFunctions.gcRound(cBaseComponentQuantity * rsSource.get_Fields("Quantity").cValue,
                                4, DataTypeFunctions.wfEnumRoundMode.wfRoundMathematical));
                        else
                            oNewOrderPos.oMember.set_Prop("BaseComponentQuantity",
                                cBaseComponentQuantity * rsSource.get_Fields("Quantity").cValue);
                    }
                    // ComponentQuantity keeps the raw per-parent factor from the bill.
                    // gbChangePosComponentQuantity and the print routine use it in that form.
                    oNewOrderPos.oMember.set_Prop("ComponentQuantity", rsSource.get_Fields("Quantity").cValue);

                    oNewOrderPos.oMember.set_Prop("PosUnit", rsSource.get_Fields("ComponentPosUnit").sValue);
                    oNewOrderPos.oMember.set_Prop("PosDecimals", rsSource.get_Fields("ComponentPosDecimals").lValue);
                    oNewOrderPos.oMember.set_Prop("ComponentPosID", rsSource.get_Fields("ComponentPosID").lValue);
                    oNewOrderPos.oMember.set_Prop("ReferenceIsFixed", rsSource.get_Fields("ReferenceIsFixed").lValue);
                    oNewOrderPos.oMember.set_Prop("PPSOrderID", lPPSOrderID);
                    // OrderPosPrefix is inherited unchanged from the parent member, so every level
                    // of one expansion shares the same prefix.
                    oNewOrderPos.oMember.set_Prop("OrderPosPrefix", oParentMember.get_sProp("OrderPosPrefix",""));

                    // An empty parent number makes this a top-level number equal to PosIndex.
                    // Otherwise the number is "parent.index", for example "2" and 3 give "2.3".
                    if (oParentMember.get_sProp("PosNumber", "").bIsNullOrEmpty())
                        oNewOrderPos.oMember.set_Prop("PosNumber", oNewOrderPos.oMember.get_lProp("PosIndex", 0));
                    else
                        oNewOrderPos.oMember.set_Prop("PosNumber", oParentMember.get_sProp("PosNumber", "") + "." + oNewOrderPos.oMember.get_lProp("PosIndex", 0).ToString());

                    // The counter is shared by ref across the whole recursive expansion and grows
                    // by one per inserted position, depth first. Example: entering at 5 with three
                    // rows and no deeper levels yields 6, 7 and 8.
                    lLastOrderPosIndex = lLastOrderPosIndex + 1;
                    oNewOrderPos.oMember.set_Prop("OrderPosIndex", lLastOrderPosIndex);

                    // A failed insert returns false at once. Positions inserted earlier in this
                    // expansion remain until the caller rolls back.
                    if(!oNewOrderPos.bInsert(oclientinfo))
                    {
                        oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler beim Einfügen der Position"));
                        return false;
                    }

                    // The time and cost rows are added right after the insert, because they need
                    // the position's PPSOrderPosID.
                    if (oNewOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
                    {
                        if (!mbSetTimeValues(oclientinfo, oNewOrderPos))
                            return false;
                    }
                    if (oNewOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent ||
                        oNewOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess ||
                        oNewOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
                        if (!mbSetCostValues(oclientinfo, oNewOrderPos))
                            return false;
                    // The position is also kept in the in-memory collection, so callers can walk
                    // the new tree without reloading it.
                    if (!oPositions.bAdd(oNewOrderPos, -1))
                    {
                        oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler beim Zuordnen der Position zur Positionsliste"));
                        return false;
                    }

                    //Artikel Bilder
                    if (lRefAttrEntity > 0)
                    {
                        // Every document linked to the bill row is linked again to the new
                        // position under the positions' reference type. A main-picture flag is
                        // copied by a separate update on the new reference.
                        FastRecordset picts = DataMethods.gfrsGetFastRecordset(oclientinfo, "DocumentID,IsMainPicture", "tdDocumentReferences INNER JOIN tsDocumentReferenceTypes ON tdDocumentReferences.TypeID=tsDocumentReferenceTypes.TypeID",
                            "EntityName='ComponentPositions' AND ReferenceID=" + oNewOrderPos.oMember.get_lProp("ComponentPosID", 0), "");
                        while (!picts.EOF)
                        {
                            DocDocumentsT.gbAddDocumentRef(oclientinfo, picts[0].lValue, oNewOrderPos.oMember.get_lProp("PPSOrderPosID", 0), lRefAttrEntity);

                            if (picts[1].bValue)
                            {
                                DataMethods2.glDBUpdate(oclientinfo, "tdDocumentReferences", "IsMainPicture=-1", "DocumentID=" + picts[0].sValue + " AND TypeID=" + lRefAttrEntity + " AND ReferenceID=" + oNewOrderPos.oMember.get_lProp("PPSOrderPosID", 0));
                            }

                            picts.MoveNext();
                        }
                    }


                    // Handelt es sich um eine Unterbaugruppe?
                    if (rsSource.get_Fields("ComponentPosTypeID").lValue == 1 && (
                        rsSource.get_Fields("ReferenceIsFixed").lValue == 0 || rsSource.get_Fields("ReferenceIsFixed").lValue == -1))
                    {
                        // Rows of type 1 whose ReferenceIsFixed is -1 or 0 are sub-assemblies.
                        // They get a sub-order instead of expanded children. Rows with any other
                        // type or flag recurse in the else branch.
                        int lMatchedComponent, lComponent;
                        Decimal cUsedQuantity, cStock;
                        cStock = 0;

                        // The sub-assembly must have a released bill of materials for its product
                        // and the captured variant. A result of 0 stops the expansion, and the
                        // message names the bill's ComponentNumber.
                        lComponent = mlGetReleasedComponent(oclientinfo, rsSource.get_Fields("ReferenceKeyID").lValue, lRefVariantID);
                        if (lComponent == 0)
                        {
                            string sNumber = DataMethods.gsGetDBValue(oclientinfo, "ComponentNumber", "tdComponents", "ProductID=" + rsSource.get_Fields("ReferenceKeyID").lValue.ToString());
                            oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Stückliste $1 nicht freigegeben").Replace("$1", sNumber));
                            return false;
                        }

                        // Variant matching for the sub-assembly runs when the product has more
                        // than zero dimensions. The matched id again replaces
                        // ReferenceKeyVariantID in the source row.
                        if (bRefVariant && PPSOrderStockFunctions.glProductDimensions(oclientinfo, rsSource.get_Item("ReferenceKeyID").lValue, false) > 0)
                        {
                            // Variante übergeben oder suchen
                            int lVariant = DataMethods.glGetDBValue(oclientinfo, "VariantID", "tdPPSOrders", "PPSOrderID=" + lPPSOrderID.ToString());

                            lMatchedComponent = ComponentFunctions.glGetVariantID(oclientinfo, lVariant, rsSource.get_Item("ReferenceKeyID").lValue, rsSource.get_Item("ReferenceKeyVariantID").lValue);
                            if (lMatchedComponent <= 0)
                            {
                                string sNumber = DataMethods.gsGetDBValue(oclientinfo, "ComponentNumber", "tdComponents", "ProductID=" + rsSource.get_Fields("ReferenceKeyID").lValue.ToString());
                                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Stücklistenvariante $1 konnte nicht bestimmt werden").Replace("$1", sNumber));
                                return false;
                            }

                            rsSource.get_Item("ReferenceKeyVariantID").Value = lMatchedComponent;
                        }

                        // The sub-order quantity starts as the position's PosQuantity and is later
                        // reduced by stock. Its unit is the bill row's position unit.
                        cUsedQuantity = oNewOrderPos.oMember.get_cProp("PosQuantity", 0);
                        string sUnit = rsSource.get_Fields("ComponentPosUnit").sValue;

                        int lPPSConfigUseType;
                        // The config use type is taken from the bill row when positive, otherwise
                        // from the sub-assembly's bill of materials.
                        if (rsSource.get_Item("PPSConfigUseType").lValue > 0)
                            lPPSConfigUseType = rsSource.get_Item("PPSConfigUseType").lValue;
                        else
                            lPPSConfigUseType = DataMethods.glGetDBValue(oclientinfo, "PPSConfigUseType", "tdComponents", "ComponentID=" + lComponent.ToString());

                        int lPPSOrderConfigId;
                        // Use type 1 takes the parent member's PPSOrderConfigID, and use type 2
                        // takes the template configured on the sub-assembly's bill. Use type 3,
                        // any other value, or no use type at all takes the main order's
                        // configuration.
                        if (lPPSConfigUseType > 0)
                        {
                            switch (lPPSConfigUseType)
                            {
                                case 1: //Vater-Konfiguration übernehmen
                                    lPPSOrderConfigId = oParentMember.get_lProp("PPSOrderConfigID", 0);
                                    break;
                                case 2: //Konfigurationsvorlage übernehmen
                                    lPPSOrderConfigId = DataMethods.glGetDBValue(oclientinfo, "PPSConfigTemplateID", "tdComponents", "ComponentID=" + lComponent.ToString());
                                    break;
                                case 3: //Im Auftrag vorbelegen
                                    lPPSOrderConfigId = oMainPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0);
                                    break;
                                default:
                                    lPPSOrderConfigId = oMainPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0); ;
                                    break;
                            }
                        }
                        else
                        {
                            lPPSOrderConfigId = oMainPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0);
                        }

                        // -1 marks a standard sub-assembly and 0 a changed one. Both create a
                        // sub-order, but they resolve the reduce type and keep-together setting
                        // differently and call different creation functions.
                        switch (rsSource.get_Fields("ReferenceIsFixed").lValue)
                        {
                            case -1: // Standard

                                // Unterauftrag anlegen
                                oMainPPSOrder.oMember.set_Prop("CurrentOrderSubLevel", oMainPPSOrder.oMember.get_lProp("CurrentOrderSubLevel", 0) + 1);
                                // CurrentOrderSubLevel on the main order was raised by one just
                                // before this line and is lowered again after creation. Nested
                                // expansions inside glCreatePPSOrder therefore see the current
                                // depth. The params object bundles the configuration values for
                                // that creation.
                                DynamicObject oAddParams = new DynamicObject();
                                oAddParams.set_Prop("KeepTogetherStandardComponents", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherStandardComponents", 0, lPPSOrderConfigId));
                                oAddParams.set_Prop("KeepTogetherChangedComponents", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherChangedComponents", 0, lPPSOrderConfigId));
                                oAddParams.set_Prop("KeepTogetherState2", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherState2", 0, lPPSOrderConfigId));
                                oAddParams.set_Prop("KeepTogetherState3", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherState3", 0, lPPSOrderConfigId));
                                oAddParams.set_Prop("KeepTogetherState4", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherState4", 0, lPPSOrderConfigId));
                                oAddParams.set_Prop("KeepTogetherState5", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherState5", 0, lPPSOrderConfigId));
                                oAddParams.set_Prop("ReduceQuantityTypeStandardComponents", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "ReduceQuantityTypeStandardComponents", 0, lPPSOrderConfigId));
                                oAddParams.set_Prop("ReduceQuantityTypeChangedComponents", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "ReduceQuantityTypeChangedComponents", 0, lPPSOrderConfigId));
                                oAddParams.set_Prop("PosParams", PPSOrderFunctions.gsGetPPSProperty(oclientinfo, "PosParams", "", lPPSOrderConfigId));
                                oAddParams.set_Prop("VariantID", rsSource.get_Item("ReferenceKeyVariantID").lValue);
                                oAddParams.set_Prop("ProjectID", oMainPPSOrder.oMember.get_lProp("ProjectID", 0));
                                oAddParams.set_Prop("PPSOrderConfigID", lPPSOrderConfigId);

                                // The reduce type is resolved in steps, each used only while the
                                // previous one gave 0. First the bill row, then the product's
                                // NoPPSSubOrderCreating (-1 is mapped to 4), then the per-position
                                // property "PosParamReduceQuantityType___" plus ComponentPosID,
                                // then the standard-components default.
                                int lReduceQuantityType = rsSource.get_Item("ReduceQuantityType").lValue;

                                if(lReduceQuantityType == 0)
                                {
                                    lReduceQuantityType = DataMethods.glGetDBValue(oclientinfo, "NoPPSSubOrderCreating", "tdProducts", "ProductID=" + rsSource.get_Item("ReferenceKeyID").lValue);

                                    if(lReduceQuantityType == -1)
                                    {
                                        lReduceQuantityType = 4;
                                    }
                                }

                                if(lReduceQuantityType == 0)
                                {
                                    lReduceQuantityType = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "PosParamReduceQuantityType___" + oNewOrderPos.oMember.get_lProp("ComponentPosID", 0), 0, lPPSOrderConfigId);
                                }


                                if(lReduceQuantityType == 0)
                                {
                                    lReduceQuantityType = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "ReduceQuantityTypeStandardComponents", 0, lPPSOrderConfigId);
                                }

                                // Types 2 and 3 read physical or available stock of the
                                // sub-assembly's product, variant and base unit. Type 4 forces the
                                // quantity to 0, and other values subtract nothing.
                                switch (lReduceQuantityType)
                                {
                                    case 1:
                                        lReduceQuantityType = 1;
                                        cStock = 0;
                                        break;
                                    case 2:
                                        lReduceQuantityType = 2;
                                        cStock = StockProductInfo.gcGetProductStock(oclientinfo, 
                                            rsSource.get_Fields("ReferenceKeyID").lValue, rsSource.get_Fields("ReferenceKeyVariantID").lValue, rsSource.get_Fields("BaseUnit").sValue);
                                        break;
                                    case 3:
                                        lReduceQuantityType = 3;
                                        cStock = StockProductInfo.gcGetProductAvailableStock(oclientinfo, 
                                            rsSource.get_Fields("ReferenceKeyID").lValue, rsSource.get_Fields("ReferenceKeyVariantID").lValue, rsSource.get_Fields("BaseUnit").sValue);
                                        break;
                                    case 4:
                                        lReduceQuantityType = 4;
                                        cUsedQuantity = 0;
                                        cStock = 0;
                                        break;
                                }

                                // The result is kept between 0 and PosQuantity. Example:
                                // PosQuantity 50 and available stock 20 give a sub-order of 30,
                                // while a stock of 70 gives 0 and no sub-order.
                                cUsedQuantity = cUsedQuantity - cStock;
                                if (cUsedQuantity < 0) cUsedQuantity = 0;
                                if (cUsedQuantity > oNewOrderPos.oMember.get_cProp("PosQuantity", 0)) cUsedQuantity = oNewOrderPos.oMember.get_cProp("PosQuantity", 0);

                                // The per-position keep-together property maps 1 to -1 and 2 to 0.
                                // A value of 0 falls back to the standard-components default, and
                                // any other value is stored unchanged.
                                int lKeepTogether = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "PosParamKeepTogether___" + oNewOrderPos.oMember.get_lProp("ComponentPosID", 0), 0, lPPSOrderConfigId);
                                switch(lKeepTogether)
                                {
                                    case 0:
                                        lKeepTogether = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherStandardComponents", 0, lPPSOrderConfigId);
                                        break;
                                    case 1:
                                        lKeepTogether = -1;
                                        break;
                                    case 2:
                                        lKeepTogether = 0;
                                        break;
                                }

                                int lSubOrder;
                                // A positive quantity creates the sub-order in the position unit
                                // with the resolved configuration. A returned id of 0 aborts the
                                // whole expansion.
                                if (cUsedQuantity > 0)
                                {                                    
                                    lSubOrder = PPSOrderFunctions.glCreatePPSOrder(oclientinfo, lComponent, cUsedQuantity, sUnit, oParentMember.get_lProp("PPSOrderID", 0)
                                        , bSetNoStartState, oAddParams, oMainPPSOrder, oNewOrderPos, lPPSOrderConfigId);
                                    if (lSubOrder == 0)
                                        return false;
                                }
                                else
                                    lSubOrder = 0;

                                // This undoes the increment made before sub-order creation. The
                                // early return above skips it, which leaves the in-memory level
                                // raised.
                                oMainPPSOrder.oMember.set_Prop("CurrentOrderSubLevel", oMainPPSOrder.oMember.get_lProp("CurrentOrderSubLevel", 0) - 1);

                                // MainSalesOrderPosID is the main order's own SalesOrderPosID, or
                                // the one it inherited when that is 0. The update is keyed by the
                                // new sub-order id.
                                int lMainSalesOrderPosIdTemp = oMainPPSOrder.oMember.get_lProp("SalesOrderPosID", 0);
                                if(lMainSalesOrderPosIdTemp == 0)
                                        lMainSalesOrderPosIdTemp = oMainPPSOrder.oMember.get_lProp("MainSalesOrderPosID", 0);

                                DataMethods2.glDBUpdate(oclientinfo, "tdPPSOrders",
                                            "MainSalesOrderPosID="
                                            +  lMainSalesOrderPosIdTemp
                                            , "PPSOrderID=" + lSubOrder.ToString());

                                oNewOrderPos.oMember.set_Prop("KeepTogether", lKeepTogether);
                                oNewOrderPos.oMember.set_Prop("KeepTogetherState2", oAddParams.get_lProp("KeepTogetherState2", 0));
                                oNewOrderPos.oMember.set_Prop("KeepTogetherState3", oAddParams.get_lProp("KeepTogetherState3", 0));
                                oNewOrderPos.oMember.set_Prop("KeepTogetherState4", oAddParams.get_lProp("KeepTogetherState4", 0));
                                oNewOrderPos.oMember.set_Prop("KeepTogetherState5", oAddParams.get_lProp("KeepTogetherState5", 0));
                                oNewOrderPos.oMember.set_Prop("ReduceQuantityType", lReduceQuantityType);
                                oNewOrderPos.oMember.set_Prop("PPSSubOrderID", lSubOrder);

                                // Without a sub-order, an ExternalProduction value of 4 is changed
                                // to 3. Other values stay as copied from the bill row.
                                if (lSubOrder == 0)
                                {
                                    if (oNewOrderPos.oMember.get_lProp("ExternalProduction", 0) == 4)
                                    {
                                        oNewOrderPos.oMember.set_Prop("ExternalProduction", 3);
                                    }
                                }
                                if (!oNewOrderPos.bSave(oclientinfo)) return false;
                                // Temporary product planning is updated only when a sub-order
                                // exists, start states are allowed, and the configuration's
                                // UsePlanningNotConfirmed is nonzero.
                                if (lSubOrder > 0 && !bSetNoStartState)
                                {
                                    bool bTrue = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "UsePlanningNotConfirmed", 0, lPPSOrderConfigId) != 0;
                                    if (bTrue)
                                    {
                                        PPSOrderProductPlannungFunctions.gbOrderPosChangeTempProductPlanning(oclientinfo, oNewOrderPos, cUsedQuantity);
                                    }
                                }

                                break;
                            // Unlike the standard case, the parameter bundle takes its reduce
                            // types from the "Default…" configuration keys. The sub-order is built
                            // from the bill row itself through glCreateSpecialPPSOrder.
                            case 0: // Besonderheit 

                                // Unterauftrag anlegen
                                oMainPPSOrder.oMember.set_Prop("CurrentOrderSubLevel", oMainPPSOrder.oMember.get_lProp("CurrentOrderSubLevel", 0)+1 );
                                DynamicObject oSubParams = new DynamicObject();
                                oSubParams.set_Prop("KeepTogetherStandardComponents", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherStandardComponents", 0, lPPSOrderConfigId));
                                oSubParams.set_Prop("KeepTogetherChangedComponents", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherChangedComponents", 0, lPPSOrderConfigId));
                                oSubParams.set_Prop("KeepTogetherState2", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherState2", 0, lPPSOrderConfigId));
                                oSubParams.set_Prop("KeepTogetherState3", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherState3", 0, lPPSOrderConfigId));
                                oSubParams.set_Prop("KeepTogetherState4", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherState4", 0, lPPSOrderConfigId));
                                oSubParams.set_Prop("KeepTogetherState5", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherState5", 0, lPPSOrderConfigId));
                                oSubParams.set_Prop("ReduceQuantityTypeStandardComponents", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "DefaultReduceQuantityTypeStandardComponents", 0, lPPSOrderConfigId));
                                oSubParams.set_Prop("ReduceQuantityTypeChangedComponents", PPSOrderFunctions.glGetPPSProperty(oclientinfo, "DefaultReduceQuantityTypeChangedComponents", 0, lPPSOrderConfigId));
                                oSubParams.set_Prop("PosParams", PPSOrderFunctions.gsGetPPSProperty(oclientinfo, "PosParams", "", lPPSOrderConfigId));
                                oSubParams.set_Prop("VariantID", rsSource.get_Item("ReferenceKeyVariantID").lValue);
                                oSubParams.set_Prop("ProjectID", oMainPPSOrder.oMember.get_lProp("ProjectID", 0));
                                oSubParams.set_Prop("PPSOrderConfigID", lPPSOrderConfigId);

                                // The order of fallbacks differs from the standard case. First the
                                // per-position property, then the standard-components default, and
                                // only then the product's NoPPSSubOrderCreating.
                                int lUsedReduceQuantityType = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "PosParamReduceQuantityType___" + oNewOrderPos.oMember.get_lProp("ComponentPosID", 0), 0, lPPSOrderConfigId);
                                if(lUsedReduceQuantityType == 0)
                                    lUsedReduceQuantityType = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "ReduceQuantityTypeStandardComponents", 0, lPPSOrderConfigId);

                                int lNoSubOrder = DataMethods.glGetDBValue(oclientinfo, "NoPPSSubOrderCreating", "tdProducts", "ProductID=" + rsSource.get_Item("ReferenceKeyID").lValue);
                                if (lUsedReduceQuantityType == 0)
                                    lUsedReduceQuantityType = lNoSubOrder;
                                // A product value of -1 forces type 4 whatever was resolved
                                // before, so such a product never gets a sub-order here.
                                if (lNoSubOrder == -1)
                                {
                                    lUsedReduceQuantityType = 4;
                                }

                                switch (lUsedReduceQuantityType)
                                {
                                    case 1:
                                        cStock = 0;
                                        break;
                                    case 2:
                                        cStock = StockProductInfo.gcGetProductStock(oclientinfo,
                                            rsSource.get_Fields("ReferenceKeyID").lValue, rsSource.get_Fields("ReferenceKeyVariantID").lValue, rsSource.get_Fields("BaseUnit").sValue);
                                        break;
                                    case 3:
                                        cStock = StockProductInfo.gcGetProductAvailableStock(oclientinfo,
                                            rsSource.get_Fields("ReferenceKeyID").lValue, rsSource.get_Fields("ReferenceKeyVariantID").lValue, rsSource.get_Fields("BaseUnit").sValue);
                                        break;
                                    case 4:
                                        cUsedQuantity = 0;
                                        cStock = 0;
                                        break;
                                }

                                // The same clamp to the range 0 to PosQuantity as in the standard
                                // case applies before the sub-order is sized.
                                cUsedQuantity = cUsedQuantity - cStock;
                                if (cUsedQuantity < 0) cUsedQuantity = 0;
                                if (cUsedQuantity > oNewOrderPos.oMember.get_cProp("PosQuantity", 0)) cUsedQuantity = oNewOrderPos.oMember.get_cProp("PosQuantity", 0);

                                // The mapping is the same as in the standard case, but a value of
                                // 0 falls back to the changed-components default.
                                int lUsedKeepTogether = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "PosParamKeepTogether___" + oNewOrderPos.oMember.get_lProp("ComponentPosID", 0), 0, lPPSOrderConfigId);
                                switch (lUsedKeepTogether)
                                {
                                    case 0:
                                        lUsedKeepTogether = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherChangedComponents", 0, lPPSOrderConfigId);
                                        break;
                                    case 1:
                                        lUsedKeepTogether = -1;
                                        break;
                                    case 2:
                                        lUsedKeepTogether = 0;
                                        break;
                                }

                                int lSubOrderNew;
                                if (cUsedQuantity > 0)
                                {
                                    // The special sub-order is identified by the bill row's
                                    // ComponentPosID instead of a released bill. It uses the
                                    // parent member's order id as its parent order.
                                    lSubOrderNew = PPSOrderFunctions.glCreateSpecialPPSOrder(oclientinfo, rsSource.get_Fields("ComponentPosID").lValue, cUsedQuantity, oParentMember.get_lProp("PPSOrderID", 0),
                                        bSetNoStartState, oMainPPSOrder, oNewOrderPos, oSubParams);
                                    if (lSubOrderNew == 0)
                                        return false;

                                    int lMainSalesOrderPosId = oMainPPSOrder.oMember.get_lProp("SalesOrderPosID", 0);
                                    if(lMainSalesOrderPosId == 0)
                                        lMainSalesOrderPosId = oMainPPSOrder.oMember.get_lProp("MainSalesOrderPosID", 0);

                                    DataMethods2.glDBUpdate(oclientinfo, "tdPPSOrders",
                                            "MainSalesOrderPosID="
                                            + lMainSalesOrderPosId
                                            , "PPSOrderID=" + lSubOrderNew.ToString());
                                    }
                                else
                                    lSubOrderNew = 0;

                                // Lowers the in-memory level raised at the start of this case, so
                                // the next sibling starts at the same depth.
                                oMainPPSOrder.oMember.set_Prop("CurrentOrderSubLevel", oMainPPSOrder.oMember.get_lProp("CurrentOrderSubLevel", 0) - 1);

                                oNewOrderPos.oMember.set_Prop("KeepTogether", lUsedKeepTogether);
                                oNewOrderPos.oMember.set_Prop("KeepTogetherState2", oSubParams.get_lProp("KeepTogetherState2", 0));
                                oNewOrderPos.oMember.set_Prop("KeepTogetherState3", oSubParams.get_lProp("KeepTogetherState3", 0));
                                oNewOrderPos.oMember.set_Prop("KeepTogetherState4", oSubParams.get_lProp("KeepTogetherState4", 0));
                                oNewOrderPos.oMember.set_Prop("KeepTogetherState5", oSubParams.get_lProp("KeepTogetherState5", 0));
                                oNewOrderPos.oMember.set_Prop("ReduceQuantityType", lUsedReduceQuantityType);
                                oNewOrderPos.oMember.set_Prop("PPSSubOrderID", lSubOrderNew);
                                // A changed sub-assembly without a sub-order always gets
                                // ExternalProduction 3, whatever value was copied.
                                if (lSubOrderNew == 0) oNewOrderPos.oMember.set_Prop("ExternalProduction", 3);
                                if (!oNewOrderPos.bSave(oclientinfo)) return false;

                                break;
                        }
                    }
                    else
                    {
                        // A row that is not a sub-assembly expands its own children from the same
                        // bill. The new position serves as parent, so its ComponentPosID selects
                        // the next level, and its base quantity and factor scale that level.
                        if (!gbCreatePPSOrderPositionsFromComponent(oclientinfo, lPPSOrderID, lComponentID,
                            oNewOrderPos.oMember.get_cProp("BaseQuantity", 0), oNewOrderPos.oMember.get_cProp("BaseComponentQuantity", 0), oNewOrderPos.oPositions, oNewOrderPos.oMember, ref lLastOrderPosIndex, bSetNoStartState, oMainPPSOrder))
                            return false;
                    }

                    rsSource.MoveNext();
                }

                return true;
            }
            catch (Exception Ex)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Die Positionen der Stückliste konnte nicht im Auftrag übernommen werden. unerwarteter Fehler:") + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the positions of an existing order, or the subtree under oBasePPSOrderPos, into
        /// order lPPSOrderID. Quantities are rescaled from each source position's
        /// ComponentQuantity. Work-process times and costs are copied, and sub-orders are recreated
        /// through glCreatePPSOrderFromPPSOrder. Positions without a sub-order are copied
        /// recursively. The counter for OrderPosIndex is shared by ref, as in the bill expansion.
        /// </summary>
        internal static bool gbCreatePPSOrderPositionsFromPPSOrder(ClientInfo oclientinfo, int lPPSOrderID, PPSOrder oBasePPSOrder, PPSOrderPos oBasePPSOrderPos, 
            Decimal cParentBaseQuantity, Decimal cBaseComponentQuantity, PPSOrderPositions oPositions, DynamicObject oParentMember, 
            ref int lLastOrderPosIndex, bool bSetNoStartState)
        {
            try
            {
                Recordset rsNewPositions;
                PPSOrderPos oNewOrderPos;
                PPSOrderPositions oPosisions;

                // With no base position, the copy starts at the order's top-level positions.
                // Otherwise it starts at that position's children.
                if (oBasePPSOrderPos == null)
                    oPosisions = oBasePPSOrder.oPositions;
                else
                    oPosisions = oBasePPSOrderPos.oPositions;

                // Again an empty recordset is used only to enumerate the target columns for the
                // copy by name.
                rsNewPositions = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdPPSOrderPositions", "1=2", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                foreach (PPSOrderPos oPos in oPosisions)
                {
                    oNewOrderPos = new PPSOrderPos();

                    // Nun die Eigenschaften zuordnen
                    foreach (Field oField in rsNewPositions.Fields)
                    {
                        if (oField.Name != "CreationDate" && oField.Name != "CreationUser" && oField.Name != "Quantity")
                        {
                            // Member values present under a target column name are copied as
                            // strings. Creation columns and Quantity are excluded and set
                            // separately.
                            if (oPos.oMember.bPropExists(oField.Name))
                                oNewOrderPos.oMember.set_Prop(oField.Name, oPos.oMember.get_sProp(oField.Name, ""));
                        }
                    }
                    oNewOrderPos.oMember.set_Prop("CreationDate", DateTime.Now);
                    oNewOrderPos.oMember.set_Prop("CreationUser", oclientinfo.oClientProperties.sCurrentUser);
                    oNewOrderPos.oMember.set_Prop("ParentPosID", oParentMember.get_lProp("PPSOrderPosID", 0));
                    // Example: parent base quantity 12 and source factor 0.5 give PosQuantity 6.
                    // The base factor is scaled the same way from cBaseComponentQuantity.
                    oNewOrderPos.oMember.set_Prop("PosQuantity", cParentBaseQuantity * oPos.oMember.get_cProp("ComponentQuantity", 0));
                    oNewOrderPos.oMember.set_Prop("BaseComponentQuantity", cBaseComponentQuantity * oPos.oMember.get_cProp("ComponentQuantity", 0));
                    oNewOrderPos.oMember.set_Prop("ComponentQuantity", oPos.oMember.get_cProp("ComponentQuantity", 0));
                    oNewOrderPos.oMember.set_Prop("PosUnit", oPos.oMember.get_sProp("PosUnit", ""));
                    oNewOrderPos.oMember.set_Prop("PosDecimals", oPos.oMember.get_lProp("PosDecimals", 0));
                    oNewOrderPos.oMember.set_Prop("ComponentPosID", oPos.oMember.get_lProp("ComponentPosID", 0));

                    if (oParentMember.get_sProp("PosNumber", "").bIsNullOrEmpty()) 
                        oNewOrderPos.oMember.set_Prop("PosNumber", oPos.oMember.get_lProp("PosIndex", 0)); 
                    else
                        oNewOrderPos.oMember.set_Prop("PosNumber", oParentMember.get_sProp("PosNumber", "") + "." + oPos.oMember.get_lProp("PosIndex", 0).ToString());

                    oNewOrderPos.oMember.set_Prop("PPSOrderID", lPPSOrderID);

                    // Each copied position takes the next value of the shared counter, depth
                    // first, just as the bill expansion does.
                    lLastOrderPosIndex = lLastOrderPosIndex + 1;
                    oNewOrderPos.oMember.set_Prop("OrderPosIndex", lLastOrderPosIndex);

                    if (!oNewOrderPos.bInsert(oclientinfo))
                    {
                        oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler beim Einfügen de Position"));
                        return false;
                    }

                    if (oNewOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
                    {
                        // Positionszeiten und Kosten zuordnen
                        foreach (PPSOrderPosTime oPostime in oPos.oTimes)
                        {
                            // The source order's time objects are re-pointed to the new position
                            // id and inserted. This also changes their PPSOrderPosID in the
                            // source's memory.
                            oPostime.oMember.set_Prop("PPSOrderPosID", oNewOrderPos.oMember.get_lProp("PPSOrderPosID", 0));
                            if (!oPostime.bInsert(oclientinfo))
                                return false;
                        }
                    }

                    // Costs are copied for components, work processes and products, using the same
                    // re-pointing of the source objects.
                    if (oNewOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent ||
                        oNewOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess ||
                        oNewOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
                    {
                        // Positionszeiten und Kosten zuordnen
                        foreach (PPSOrderPosCost oPostCost in oPos.oCosts)
                        {
                            oPostCost.oMember.set_Prop("PPSOrderPosID", oNewOrderPos.oMember.get_lProp("PPSOrderPosID", 0));
                            if (!oPostCost.bInsert(oclientinfo))
                                return false;
                        }
                    }

                    if (!oPositions.bAdd(oNewOrderPos, -1))
                    {
                        oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler beim Zuordnen der Position zur Positionsliste"));
                        return false;
                    }

                    // Handelt es sich um eine Unterbaugruppe?
                    if (oPos.oMember.get_lProp("PPSSubOrderID", 0) != 0)
                    {
                        // Eigenen Auftrag anlegen
                        int lSubOrderID;
                        // The params object stays empty, so the copied sub-order receives no
                        // configuration overrides from here.
                        DynamicObject oAddParams = new DynamicObject();

                        // The new sub-order copies the source's sub-order, sized by the new
                        // position's quantity and unit. An id of 0 aborts the copy.
                        lSubOrderID = PPSOrderFunctions.glCreatePPSOrderFromPPSOrder(oclientinfo,
                            oPos.oMember.get_lProp("PPSSubOrderID", 0), oNewOrderPos.oMember.get_cProp("PosQuantity", 0), oNewOrderPos.oMember.get_sProp("PosUnit", ""), lPPSOrderID, oAddParams, bSetNoStartState);
                        if (lSubOrderID == 0) return false;

                        oNewOrderPos.oMember.set_Prop("PPSSubOrderID", lSubOrderID);
                        if (!oNewOrderPos.bSave(oclientinfo)) return false;
                    }
                    else 
                    {
                        // Teile ändern sich - (abgewandeltem Sonderfall)
                        if (!gbCreatePPSOrderPositionsFromPPSOrder(oclientinfo, lPPSOrderID, oBasePPSOrder, oPos, oNewOrderPos.oMember.get_cProp("BaseQuantity", 0), oNewOrderPos.oMember.get_cProp("BaseComponentQuantity", 0), oNewOrderPos.oPositions, oNewOrderPos.oMember, ref lLastOrderPosIndex, bSetNoStartState))
                        { }
                    }
                }

                return true;
            }
            catch (Exception Ex)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Die Positionen der Stückliste konnte nicht im Auftrag übernommen werden. unerwarteter Fehler:") + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Appends one HTML table row with five cells for each printable position: number,
        /// reference description, text, quantity and translated unit. It then recurses into the
        /// position's sub-order or its own children. Errors are written to the system log instead
        /// of oErrors.
        /// </summary>
        internal static bool gbGetPPSOrderPosPrintHTML(ClientInfo oclientInfo, PPSOrderPositions oPositions, FastString oHTML, string sPosPrefix, Decimal cQuantity, bool bComponentBold)
        {
            try
            {
                PPSOrderPos oPos;
                PPSOrder oPPSOrder;
                string sWeight, sBoldStart, sBoldEnd;

                foreach(PPSOrderPos oPos_loopVariable in oPositions)
                {
                    oPos = oPos_loopVariable;
                    // Only positions with IsPrintable -1 produce a row. The recursion below still
                    // runs for non-printable positions, so their printable descendants are
                    // printed.
                    if (oPos.oMember.get_lProp("IsPrintable", 0) == -1)
                    {
                        // Bold tags wrap every cell of the row, but only for component rows and
                        // only when bComponentBold is set.
                        if (bComponentBold && oPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent)
                        {
                            sBoldStart = "<B>";
                            sBoldEnd = "</B>";
                        }
                        else
                        {
                            sBoldStart = "";
                            sBoldEnd = "";
                        }

                        oHTML.bAppend(" <TR>");
                        oHTML.bAppend(" <TD class=\"clsComb\" ><NOBR>" + sBoldStart);
                        oHTML.bAppend(sPosPrefix + oPos.oMember.get_sProp("PosNumber", "") + "&nbsp;");
                        oHTML.bAppend(sBoldEnd + "</NOBR></TD>");

                        oHTML.bAppend(" <TD class=\"clsComb\" ><NOBR>" + sBoldStart);
                        // The second cell and the quantity depend on the type. Components and
                        // products show the product description and a unit-formatted quantity.
                        // Work processes show their description and a plain number. Documents show
                        // a blank cell with a plain number, and other types show an empty
                        // quantity.
                        switch(oPos.lComponentPosTypeID)
                        {
                            case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent:
                                // Example: cQuantity 5 and ComponentQuantity 2 print 10. The same
                                // cQuantity is passed to every level, so nested rows are not
                                // multiplied by their ancestors' factors.
                                sWeight = ProductUnit.gsFormatUnit(oclientInfo, oPos.oMember.get_lProp("ReferenceKeyID", 0), oPos.oMember.get_sProp("PosUnit", ""), cQuantity * oPos.oMember.get_cProp("ComponentQuantity", 0));
                                oHTML.bAppend(Entities.gsGetEntityDesc(oclientInfo, "Products", oPos.oMember.get_sProp("ReferenceKeyID", ""), 1));
                                break;

                            case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeDocument:
                                sWeight = DataTypeFunctions.gsCStr(cQuantity * oPos.oMember.get_cProp("ComponentQuantity", 0));
                                oHTML.bAppend("&nbsp;");
                                break;
                            case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct:
                                oHTML.bAppend(Entities.gsGetEntityDesc(oclientInfo, "Products", oPos.oMember.get_sProp("ReferenceKeyID", ""), 1));
                                sWeight = ProductUnit.gsFormatUnit(oclientInfo, oPos.oMember.get_lProp("ReferenceKeyID", 0), oPos.oMember.get_sProp("PosUnit", ""), (cQuantity * oPos.oMember.get_cProp("ComponentQuantity", 0)));
                                break;

                            case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess:
                                sWeight = DataTypeFunctions.gsCStr(cQuantity * oPos.oMember.get_cProp("ComponentQuantity", 0));
                                oHTML.bAppend(Entities.gsGetEntityDesc(oclientInfo, "WorkProcesses", oPos.oMember.get_sProp("ReferenceKeyID", ""), 1));
                                break;

                            default:
                                sWeight = "";
                                break;
                        }

                        oHTML.bAppend(sBoldEnd + "</NOBR></TD>");

                        oHTML.bAppend(" <TD width=\"*\" class=\"clsComb\" style=\"padding-left:3px\" >" + sBoldStart);
                        oHTML.bAppend(oPos.oMember.get_sProp("DescriptionText", ""));
                        oHTML.bAppend(sBoldEnd + "</TD>");

                        oHTML.bAppend(" <TD align=\"right\" class=\"clsComb\" ><NOBR>" + sBoldStart);
                        oHTML.bAppend(sWeight);
                        oHTML.bAppend(sBoldEnd + "</NOBR></TD>");

                        oHTML.bAppend(" <TD  class=\"clsComb\" ><NOBR>&nbsp;" + sBoldStart);
                        oHTML.bAppend(Dictionary.gsTranslate(oclientInfo, oPos.oMember.get_sProp("PosUnit", "")));
                        oHTML.bAppend(sBoldEnd + "</NOBR></TD>");

                        oHTML.bAppend("</TR>");

                    }

                    // A sub-order's positions are printed with the prefix extended by this
                    // PosNumber and a dot. Children of the position itself keep the current
                    // prefix.
                    if (oPos.oMember.get_lProp("PPSSubOrderID", 0) != 0)
                    {
                        // Unterauftrag vorhanden -> ggf diese auslesen
                        oPPSOrder = new PPSOrder();
                        // The load result is not checked here. The recursion then runs on whatever
                        // positions the order object holds.
                        oPPSOrder.bLoad(oclientInfo, oPos.oMember.get_lProp("PPSSubOrderID", 0));
                        if (!gbGetPPSOrderPosPrintHTML(oclientInfo, oPPSOrder.oPositions, oHTML, sPosPrefix + oPos.oMember.get_sProp("PosNumber", "") + ".", cQuantity, bComponentBold))
                            return false;
                    }
                    else
                        if (!gbGetPPSOrderPosPrintHTML(oclientInfo, oPos.oPositions, oHTML, sPosPrefix, cQuantity, bComponentBold))
                            return false;

                }

                return true;
            }
            catch (Exception Ex)
            {
                // The exception text goes to LogSysEvent only, so callers see false without a
                // message in oErrors.
                oclientInfo.LogSysEvent("Unbekannter Fehler gsGetPPSOrderPosPrintHTML:" + Ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Rebuilds the time rows of one position from its work process. Once the position loads,
        /// it returns true whatever the delete and rebuild calls report.
        /// </summary>
        public static bool gbRefreshPosTimes(ClientInfo oClientInfo, int lPPSOrderPosID)
        {
            PPSOrderPos oPos = new PPSOrderPos();
            if (!oPos.bLoad(oClientInfo, lPPSOrderPosID, false)) return false;

            gbDeletePositionTimes(oClientInfo, lPPSOrderPosID);
            mbSetTimeValues(oClientInfo, oPos);

            return true;
        }
        
        /// <summary>
        /// Rebuilds the cost rows of one position. As with times, only the load result decides the
        /// return value.
        /// </summary>
        public static bool gbRefreshPosCosts(ClientInfo oClientInfo, int lPPSOrderPosID)
        {
            PPSOrderPos oPos = new PPSOrderPos();
            if (!oPos.bLoad(oClientInfo, lPPSOrderPosID, false)) return false;

            gbDeletePositionCosts(oClientInfo, lPPSOrderPosID);
            mbSetCostValues(oClientInfo, oPos);

            return true;
        }

        /// <summary>
        /// Rebuilds both times and costs, and unlike the single refresh methods, it checks every
        /// step. There is no transaction, so a failure after the deletes leaves the position
        /// without those rows.
        /// </summary>
        public static bool gbRefreshPos(ClientInfo oClientInfo, int lPPSOrderPosID)
        {
            PPSOrderPos oPos = new PPSOrderPos();
            if (!oPos.bLoad(oClientInfo, lPPSOrderPosID, false)) return false;

            if (!gbDeletePositionTimes(oClientInfo, lPPSOrderPosID)) return false;
            if (!mbSetTimeValues(oClientInfo, oPos)) return false;
            if (!gbDeletePositionCosts(oClientInfo, lPPSOrderPosID)) return false;
            if (!mbSetCostValues(oClientInfo, oPos)) return false;

            return true;
        }

        /// <summary>
        /// Returns the released bill of materials for a product and variant, passing 0 as the last
        /// argument of glGetComponentID.
        /// </summary>
        private static int mlGetReleasedComponent(ClientInfo oClientInfo, int lProductID, int lVariantID)
        {
            return PPSOrderFunctions.glGetComponentID(oClientInfo, lProductID, lVariantID, 0);
        }


        /// <summary>
        /// Builds the default description for a new position from the referenced record of its
        /// type. Any type other than 1 to 4 gets an empty string.
        /// </summary>
        private static string msGetDescription(ClientInfo oClientInfo, int lComponentPosTypeID, int lReferenceKeyID, int lReferenceKeyVariantID)
        {
            switch (lComponentPosTypeID)
            {
                case 1: // Baugruppe
                    return DataMethods.gsGetDBValue(oClientInfo, "DescriptionText", "tdComponents", "ProductID=" + lReferenceKeyID.ToString() + " AND Status=1");                    
                case 2: // Artikel  
                    string sTemp = DataMethods.gsGetDBValue(oClientInfo, "ISNULL(Name1,Matchcode)", "tdProducts", "ProductID=" + lReferenceKeyID.ToString());                    
                    // For type 2, a variant id other than 0 appends "-" and the variant
                    // description. Example: "Name1" and variant "Red" give "Name1-Red". Name1 is
                    // replaced by Matchcode when it is null.
                    if (lReferenceKeyVariantID != 0) sTemp = sTemp + "-" + DataMethods.gsGetDBValue(oClientInfo, "VariantDesc", "tdProductVariants", "VariantID=" + lReferenceKeyVariantID.ToString());
                    return sTemp;
                case 3: // Arbeitsgang
                    return DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdWorkProcesses", "WorkProcessID=" + lReferenceKeyID.ToString());
                case 4: // Sonstige Position
                    return DataMethods.gsGetDBValue(oClientInfo, "DocumentDesc", "tdDocuments", "DocumentID=" + lReferenceKeyID.ToString());
            }
            return "";
        }

        /// <summary>
        /// Syncs the position's work center with its work process. It then inserts one
        /// PPSOrderPosTime for each row of the work process's time and resource-time tables, and
        /// adds each to oTimes. A missing ResourceID is filled from the work center's resource. The
        /// first failure returns false.
        /// </summary>
        private static bool mbSetTimeValues(ClientInfo oClientInfo, PPSOrderPos oPos)
        {
            Recordset rsTimes;
            PPSOrderPosTime oTime;
            int lWorkOperationResourceID = 0;
            int lWorkCenterIDToWrite = DataMethods.glGetDBValue(oClientInfo, "WorkCenterID", "tdWorkProcesses", "WorkProcessID=" + oPos.oMember.get_lProp("ReferenceKeyID", 0).ToString());
            // The work center is overwritten, in memory and in the database, only when the work
            // process names a nonzero center that differs from the position's.
            if (lWorkCenterIDToWrite != 0 && lWorkCenterIDToWrite != oPos.oMember.get_lProp("WorkCenterID", 0)) { 
                oPos.oMember.set_Prop("WorkCenterID", lWorkCenterIDToWrite);
		        DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrderPositions", "WorkCenterID=" + lWorkCenterIDToWrite, "PPSOrderPosID=" + oPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());
            }
            // The work center's ResourceID becomes the fallback resource for time rows that name
            // no resource, catalog or group.
            if (oPos.oMember.get_lProp("WorkCenterID", 0) != 0) lWorkOperationResourceID = DataMethods.glGetDBValue(oClientInfo, "ResourceID", "tdWorkcenters", "WorkCenterID=" + oPos.oMember.get_lProp("WorkCenterID", 0).ToString());

            rsTimes = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWorkProcessTimes", "WorkProcessID=" + oPos.oMember.get_lProp("ReferenceKeyID", 0).ToString());
            while (!rsTimes.EOF)
            {
                oTime = new PPSOrderPosTime();
                // gbInit fills the new time's members from the current row of the work process
                // times.
                if (!DynamicObjectTools.gbInit(oTime.oMember, rsTimes))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Einlesen der Zeiteigenschaften des Arbeitsgangs"));
                    return false;
                }
                oTime.oMember.set_Prop("PPSOrderPosID", oPos.oMember.get_lProp("PPSOrderPosID", 0));
                // The fallback applies only when all three resource references are 0. A row naming
                // any of them keeps its own.
                if (oTime.oMember.get_lProp("ResourceID", 0) == 0 &&
                    oTime.oMember.get_lProp("ResourceCatalogID", 0) == 0 &&
                    oTime.oMember.get_lProp("ResourceGroupID", 0) == 0 &&
                    lWorkOperationResourceID != 0)
                    oTime.oMember.set_Prop("ResourceID", lWorkOperationResourceID);

                DynamicObject oEvt = new DynamicObject();
                oEvt.set_Prop("Time", oTime);
                oEvt.set_Prop("rsTimes", rsTimes);
                oEvt.set_Prop("Pos", oPos);

                // The before-event "mbSetTimeValues1" is raised once per time row, with the
                // position as payload, before the insert.
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PPSOrderPosFunctions", "mbSetTimeValues1", "", oPos);
                if (!oTime.bInsert(oClientInfo))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Positionszeit konnte nicht eingefügt werden."));
                    return false;
                }
                oPos.oTimes.bAdd(oTime, -1);
                rsTimes.MoveNext();
            }


            // The second pass does the same for resource-specific times, with its own event name
            // "mbSetTimeValues2".
            rsTimes = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWorkProcessResourceTimes", "WorkProcessID=" + oPos.oMember.get_lProp("ReferenceKeyID", 0).ToString());
            while (!rsTimes.EOF)
            {
                oTime = new PPSOrderPosTime();
                if (!DynamicObjectTools.gbInit(oTime.oMember, rsTimes))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Einlesen der Zeiteigenschaften des Arbeitsgangs"));
                    return false;
                }
                oTime.oMember.set_Prop("PPSOrderPosID", oPos.oMember.get_lProp("PPSOrderPosID", 0));
                if (oTime.oMember.get_lProp("ResourceID", 0) == 0 &&
                    oTime.oMember.get_lProp("ResourceCatalogID", 0) == 0 &&
                    oTime.oMember.get_lProp("ResourceGroupID", 0) == 0 &&
                    lWorkOperationResourceID != 0)
                    oTime.oMember.set_Prop("ResourceID", lWorkOperationResourceID);

                DynamicObject oEvt = new DynamicObject();
                oEvt.set_Prop("Time", oTime);
                oEvt.set_Prop("rsTimes", rsTimes);
                oEvt.set_Prop("Pos", oPos);

                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PPSOrderPosFunctions", "mbSetTimeValues2", "", oPos);
                if (!oTime.bInsert(oClientInfo))
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Positionszeit konnte nicht eingefügt werden."));
                    return false;
                }
                oPos.oTimes.bAdd(oTime, -1);
                rsTimes.MoveNext();
            }
            return true;
        }

        /// <summary>
        /// Only work-process positions get cost rows. For every other type, the method returns true
        /// without inserting anything.
        /// </summary>
        private static bool mbSetCostValues(ClientInfo oClientInfo, PPSOrderPos oPos)
        {
            Recordset rsCosts;
            PPSOrderPosCost oCost;
            int lWorkOperationResourceID = 0;

            if (oPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
            {
                // The same fallback resource as for times is resolved from the position's work
                // center.
                if (oPos.oMember.get_lProp("WorkCenterID", 0) != 0) lWorkOperationResourceID = DataMethods.glGetDBValue(oClientInfo, "ResourceID", "tdWorkcenters", "WorkCenterID=" + oPos.oMember.get_lProp("WorkCenterID", 0).ToString());

                // Costs come from two tables, work process costs and resource costs. Both follow
                // the same rule to fill a missing resource.
                rsCosts = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWorkProcessCosts", "WorkProcessID=" + oPos.oMember.get_lProp("ReferenceKeyID", 0).ToString());
                while (!rsCosts.EOF)
                {
                    oCost = new PPSOrderPosCost();
                    if (!DynamicObjectTools.gbInit(oCost.oMember, rsCosts))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Einlesen der Arbeitsgangkosten"));
                        return false;
                    }
                    oCost.oMember.set_Prop("PPSOrderPosID", oPos.oMember.get_lProp("PPSOrderPosID", 0));

                    if (oCost.oMember.get_lProp("ResourceID", 0) == 0 &&
                        oCost.oMember.get_lProp("ResourceCatalogID", 0) == 0 &&
                        oCost.oMember.get_lProp("ResourceGroupID", 0) == 0 &&
                        lWorkOperationResourceID != 0)
                        oCost.oMember.set_Prop("ResourceID", lWorkOperationResourceID);

                    if (!oCost.bInsert(oClientInfo))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Arbeitsgangkosten konnte nicht eingefügt werden."));
                        return false;
                    }
                    oPos.oCosts.bAdd(oCost, -1);
                    rsCosts.MoveNext();
                }

                rsCosts = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdWorkProcessResourceCosts", "WorkProcessID=" + oPos.oMember.get_lProp("ReferenceKeyID", 0).ToString());
                while (!rsCosts.EOF)
                {
                    oCost = new PPSOrderPosCost();
                    if (!DynamicObjectTools.gbInit(oCost.oMember, rsCosts))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Einlesen der Arbeitsgangkosten (Resourcen)"));
                        return false;
                    }
                    oCost.oMember.set_Prop("PPSOrderPosID", oPos.oMember.get_lProp("PPSOrderPosID", 0));

                    if (oCost.oMember.get_lProp("ResourceID", 0) == 0 &&
                        oCost.oMember.get_lProp("ResourceCatalogID", 0) == 0 &&
                        oCost.oMember.get_lProp("ResourceGroupID", 0) == 0 &&
                        lWorkOperationResourceID != 0)
                        oCost.oMember.set_Prop("ResourceID", lWorkOperationResourceID);

                    if (!oCost.bInsert(oClientInfo))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Arbeitsgangkosten konnte nicht eingefügt werden. (Resourcen)"));
                        return false;
                    }
                    oPos.oCosts.bAdd(oCost, -1);
                    rsCosts.MoveNext();
                }
            }

            return true;
        }
       


        /// <summary>
        /// Sets the position's five state quantities, each the parent's state quantity divided by
        /// cParentQuantity. The parent is the order when oParentPos is null, otherwise the parent
        /// position. Example: parent State1 20 and cParentQuantity 4 give 5. A cParentQuantity of 0
        /// raises an exception, and the method returns false.
        /// </summary>
        private static bool mbSetState(ClientInfo oClientinfo, PPSOrder oPPSOrder, PPSOrderPos oPos, PPSOrderPos oParentPos,
            Decimal cParentQuantity, bool bReduceQuantity)
        {
            try
            {
                int lState;
                Decimal cParent;

                // The state function takes a collection, so the single position is wrapped in a
                // new one.
                PPSOrderPositions oPoss = new PPSOrderPositions();
                oPoss.bAdd(oPos, -1);

                // Without reduction, states run 1 to 5. With reduction, they run 5 down to 1.
                if (!bReduceQuantity)
                {
                    lState = 1;
                    if (oParentPos == null)
                        cParent = oPPSOrder.oStates.get_cProp("State1", 0) / cParentQuantity;
                    else
                        cParent = oParentPos.oStates.get_cProp("State1", 0) / cParentQuantity;
                    if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientinfo, oPPSOrder, oPoss, lState, cParent, true, true))
                    {
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Erfasst Status)"));
                        return false;
                    }
                    lState = 2;
                    if (oParentPos == null)
                        cParent = oPPSOrder.oStates.get_cProp("State2", 0) / cParentQuantity;
                    else
                        cParent = oParentPos.oStates.get_cProp("State2", 0) / cParentQuantity;
                    if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientinfo, oPPSOrder, oPoss, lState, cParent, true, true))
                    {
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Eingeplant Status)"));
                        return false;
                    }
                    lState = 3;
                    if (oParentPos == null)
                        cParent = oPPSOrder.oStates.get_cProp("State3", 0) / cParentQuantity;
                    else
                        cParent = oParentPos.oStates.get_cProp("State3", 0) / cParentQuantity;
                    if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientinfo, oPPSOrder, oPoss, lState, cParent, true, true))
                    {
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Freigegeben Status)"));
                        return false;
                    }
                    // For an order parent, state 4 comes from cState4() instead of the order's
                    // stored State4 value. A parent position uses its stored State4.
                    lState = 4;
                    if (oParentPos == null)
                        cParent = oPPSOrder.cState4(oClientinfo) / cParentQuantity;
                    else
                        cParent = oParentPos.oStates.get_cProp("State4", 0) / cParentQuantity;
                    // States 4 and 5 pass false as the last flag, where states 1 to 3 pass true.
                    // The same split holds in the descending branch.
                    if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientinfo, oPPSOrder, oPoss, lState, cParent, true, false))
                    {
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Rückmelde Status)"));
                        return false;
                    }
                    lState = 5;
                    if (oParentPos == null)
                        cParent = oPPSOrder.oStates.get_cProp("State5", 0) /cParentQuantity;
                    else
                        cParent = oParentPos.oStates.get_cProp("State5", 0) /cParentQuantity;
                    if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientinfo, oPPSOrder, oPoss, lState, cParent, true, false))
                    {
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Rückmelde Status)"));
                        return false;
                    }
                }
                else
                {
                    // When reducing, the later states are lowered first and the earliest last, the
                    // reverse of the branch above.
                    lState = 5;
                    if (oParentPos == null)
                        cParent = oPPSOrder.oStates.get_cProp("State5", 0) /cParentQuantity;
                    else
                        cParent = oParentPos.oStates.get_cProp("State5", 0) /cParentQuantity;
                    if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientinfo, oPPSOrder, oPoss, lState, cParent, true, false))
                    {
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Rückmelde Status)"));
                        return false;
                    }
                    lState = 4;
                    if (oParentPos == null)
                        cParent = oPPSOrder.cState4(oClientinfo) / cParentQuantity;
                    else
                        cParent = oParentPos.oStates.get_cProp("State4", 0) / cParentQuantity;
                    if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientinfo, oPPSOrder, oPoss, lState, cParent, true, false))
                    {
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Rückmelde Status)"));
                        return false;
                    }
                    lState = 3;
                    if (oParentPos == null)
                        cParent = oPPSOrder.oStates.get_cProp("State3", 0)/ cParentQuantity;
                    else
                        cParent = oParentPos.oStates.get_cProp("State3", 0) / cParentQuantity;
                    if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientinfo, oPPSOrder, oPoss, lState, cParent, true, true))
                    {
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Freigegeben Status)"));
                        return false;
                    }
                    lState = 2;
                    if (oParentPos == null)
                        cParent = oPPSOrder.oStates.get_cProp("State2", 0) /cParentQuantity;
                    else
                        cParent = oParentPos.oStates.get_cProp("State2", 0) /cParentQuantity;
                    if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientinfo, oPPSOrder, oPoss, lState, cParent, true, true))
                    {
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Eingeplant Status)"));
                        return false;
                    }
                    lState = 1;
                    if (oParentPos == null)
                        cParent = oPPSOrder.oStates.get_cProp("State1", 0) / cParentQuantity;
                    else
                        cParent = oParentPos.oStates.get_cProp("State1", 0) /cParentQuantity;
                    if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientinfo, oPPSOrder, oPoss, lState, cParent, true, true))
                    {
                        oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Fehler beim Einfügen einer neuen Position (Erfasst Status)"));
                        return false;
                    }
                }

               


                return true;
            }
            catch (Exception Ex)
            {
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "Unbekannter Fehler beim Einfügen einer neuen Position (Status)") + Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Looks up a product's outgoing warehouse without a position, so only the product's stock
        /// settings are used.
        /// </summary>
        public static int glGetWarehouseOut(ClientInfo oClientInfo, int lProductID)
        {
            return glGetWarehouseOut(oClientInfo, lProductID, 0);
        }
        /// <summary>
        /// Resolves the outgoing warehouse by precedence. First the target warehouse of a
        /// commission batch linked to the position, then the position's WarehouseOut. Last comes
        /// the product's stock info for the division, where ManufacturingWarehouseOut is tried
        /// before MainWarehouse. It returns 0 when the product or its stock info row is missing.
        /// </summary>
        public static int glGetWarehouseOut(ClientInfo oClientInfo, int lProductID, int lPPSOrderPosID)
        {
            int lWarehouseID = 0;

            // The two position-based lookups run only for a nonzero position id, and the second
            // one only when the first found nothing.
            if (lPPSOrderPosID != 0)
                lWarehouseID = DataMethods.glGetDBValue(oClientInfo, "TargetWarehouseID", "tdPPSCommissionBatchPos pos INNER JOIN tdPPSCommissionBatchPosReferences ref ON pos.CommissionBatchPosID=ref.CommissionBatchPosID", "ref.PPSOrderPosID=" + lPPSOrderPosID.ToString());
            if (lPPSOrderPosID != 0 && lWarehouseID == 0)
                lWarehouseID = DataMethods.glGetDBValue(oClientInfo, "WarehouseOut", "tdPPSOrderPositions", "PPSOrderPosID=" + lPPSOrderPosID.ToString());

            if (lWarehouseID != 0)
                return lWarehouseID;

            Recordset rsProductInfo = DataMethods.grsGetDBRecordset(oClientInfo, "DivisionDependency", "tdProducts", "ProductID=" + lProductID.ToString());

            if (rsProductInfo.EOF)
                return 0;

            int lDivisionDependent = rsProductInfo.get_Item("DivisionDependency").lValue;
            string sCond = "ProductID=" + lProductID.ToString();

            // Products without division dependency use the shared stock info row with DivisionNr
            // 0. Otherwise the current client's division is used. Example: division 3 gives
            // "ProductID=… and DivisionNr=3".
            if (lDivisionDependent == 0)
                sCond = sCond + " and DivisionNr=0";
            else
                sCond = sCond + " and DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString();

            // If several stock info rows match, the first row of the recordset supplies the
            // warehouse.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "ManufacturingWarehouseOut,MainWarehouse", "tdProductStockInfo", sCond);

            if (rs.EOF)
                return 0;

            if (lWarehouseID == 0)
                lWarehouseID = rs.get_Item("ManufacturingWarehouseOut").lValue;
            if (lWarehouseID == 0)
                lWarehouseID = rs.get_Item("MainWarehouse").lValue;

            return lWarehouseID;
        }

        /// <summary>
        /// Returns the work process to edit for a work-process position. The first time, it copies
        /// the shared work process, re-points the position to the copy, sets WorkProcessCopied and
        /// rebuilds times and costs. Later calls return the copy directly. It returns 0 for a
        /// missing or non-work-process position.
        /// </summary>
        public static int glEditWorkProcess(ClientInfo oClientInfo, int lPPSOrderPosID)
        {
            Recordset rsPos = DataMethods.grsGetDBRecordset(oClientInfo, "ComponentPosTypeID,PPSOrderID,ReferenceKeyID,WorkProcessCopied,PosNumber", "tdPPSOrderPositions", "PPSOrderPosID=" + lPPSOrderPosID.ToString());
            if (rsPos.EOF) return 0;
            if (rsPos.get_Item("ComponentPosTypeID").lValue != (int)PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
                return 0;

            int lNewWorkProcess = rsPos.get_Item("ReferenceKeyID").lValue;

            // A true WorkProcessCopied means the position already owns its copy, so the id is
            // returned unchanged.
            if (!rsPos.get_Item("WorkProcessCopied").bValue)
            {
                // Arbeitsgang kopieren und Position umhängen
                string sWorkProcess = StringFunctions.Left(DataMethods.gsGetDBValue(oClientInfo, "Name1", "tdWorkProcesses", "WorkProcessID=" + lNewWorkProcess.ToString()), 220) +
                    " - " + DataMethods.gsGetDBValue(oClientInfo, "PPSOrderNumber", "tdPPSOrders", "PPSOrderID=" + rsPos.get_Item("PPSOrderID").lValue.ToString()) + 
                    "." + rsPos.get_Item("PosNumber").sValue;

                // The copy is named from the first 220 characters of the work process name,
                // followed by " - ", the order number, "." and the PosNumber. Example: "Cut -
                // A100.3.1".
                lNewWorkProcess = WorkprocessFunc.mlCopyWorkprocess(oClientInfo, lNewWorkProcess, sWorkProcess, false);

                // A result of 0 or less leaves the position untouched, and that value is returned.
                if (lNewWorkProcess > 0)
                {
                    // The position gets the new reference and WorkProcessCopied -1 in one update.
                    // gbRefreshPos then replaces its times and costs with those of the copy.
                    string sSQL = "ReferenceKeyID=" + lNewWorkProcess.ToString() + ",WorkProcessCopied=-1";
                    DataMethods2.glDBUpdate(oClientInfo, "tdPPSOrderPositions", sSQL, "PPSOrderPosID=" + lPPSOrderPosID.ToString());
                    gbRefreshPos(oClientInfo, lPPSOrderPosID);
                }
            }
            return lNewWorkProcess;
        }

    }
}
