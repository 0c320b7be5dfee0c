/*
 * Moves a production order's five stored state quantities (State1 to State5 in tdPPSOrderStates)
 * and runs the side effects configured for each state in tdPPSStateActions. The public
 * gbSetOrderState overloads all lead into the seven-argument version. That version runs inside one
 * data-connection transaction and raises before and after events around the work. It derives a
 * target quantity from the state type's SetState flags and pushes it to the positions. It then
 * writes each flagged order state through mbSetStateQuantity, with mbCheckStateAction before the
 * write and mbSetStateAction after it. gbReSetOrderState walks the flagged states from 5 down to
 * 1, zeroing each one and calling mbReSetStateAction to undo planning, scheduling and stock
 * effects. Every stored state write also records a delta in a per-order journal row, whose id is
 * kept in the session cache.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    /// <summary>
    /// Holds only static methods and no fields, so all state lives in the database, the passed
    /// PPSOrder objects and the client's session cache.
    /// </summary>
    public class PPSOrderStateFunctions
    {
        /// <summary>
        /// Set state of an order
        /// </summary>
        /// <param name="lPPSOrderID">PPS order id</param>
        /// <param name="lStateTypeID">type of state</param>
        /// <param name="cStateQuantityAdd">quantity of state</param>
        /// <param name="bIsQuantitySum">set state quantity</param>
        public static bool gbSetOrderState(ClientInfo oclientinfo, int lPPSOrderID, int lStateTypeID, decimal cStateQuantityAdd, bool bIsQuantitySum)
        {
            // Passes bReduceState as false, and the next overload also fixes bReduceQuantity to
            // false, so neither reduce flag is ever set from this entry point.
            return PPSOrderStateFunctions.gbSetOrderState(oclientinfo, lPPSOrderID, lStateTypeID, cStateQuantityAdd, bIsQuantitySum, false);
        }


        /// <summary>
        /// Set state of an order
        /// </summary>
        /// <param name="lPPSOrderID">PPS order id</param>
        /// <param name="lStateTypeID">type of state</param>
        /// <param name="cStateQuantityAdd">quantity of state</param>
        /// <param name="bIsQuantitySum">set state quantity</param>
        public static bool gbSetOrderState(ClientInfo oclientinfo, int lPPSOrderID, int lStateTypeID, decimal cStateQuantityAdd, bool bIsQuantitySum, bool bReduceState)
        {
            PPSOrder oPPSOrder = new PPSOrder();

            // A zero change reports success at once, before the order is loaded and before any
            // transaction or event.
            if (cStateQuantityAdd == 0)
                return true;

            // The core overload reads oPositions and oStates, so the order must be loaded here. A
            // failed load returns false without adding any message at this level.
            if (!oPPSOrder.bLoad(oclientinfo, lPPSOrderID, false, true, true))
                return false;

            // bReduceQuantity is always false on this path; only bReduceState is passed on from
            // the caller.
            return PPSOrderStateFunctions.gbSetOrderState(oclientinfo, oPPSOrder,
                lStateTypeID, cStateQuantityAdd, bIsQuantitySum, false, bReduceState);
        }

        /// <summary>
        /// Set state of an order
        /// </summary>
        /// <param name="oPPSOrder">PPS order object (isLoadComponents)</param>
        /// <param name="lStateTypeID">Type of state</param>
        /// <param name="cStateQuantityChange">quantity of state</param>
        /// <param name="bIsQuantitySum">set state quantity</param>
        public static bool gbSetOrderState(ClientInfo oclientinfo, PPSOrder oPPSOrder, int lStateTypeID, decimal cStateQuantityChange, bool bIsQuantitySum)
        {
            bool bReduceQuantity = false;
            // The order object must already be loaded with its positions, because the core
            // overload iterates oPPSOrder.oPositions directly.
            return PPSOrderStateFunctions.gbSetOrderState(oclientinfo, oPPSOrder, lStateTypeID, cStateQuantityChange, bIsQuantitySum, bReduceQuantity);
        }

        /// <summary>
        /// Set state of an order
        /// </summary>
        /// <param name="oPPSOrder">PPS order object (isLoadComponents)</param>
        /// <param name="lStateTypeID">Type of state</param>
        /// <param name="cStateQuantityChange">quantity of state</param>
        /// <param name="bIsQuantitySum">set state quantity</param>
        public static bool gbSetOrderState(ClientInfo oclientinfo, PPSOrder oPPSOrder, int lStateTypeID, decimal cStateQuantityChange, bool bIsQuantitySum, bool bReduceQuantity)
        {
            // Adds bReduceState as false and forwards to the core overload.
            return PPSOrderStateFunctions.gbSetOrderState(oclientinfo, oPPSOrder, lStateTypeID, cStateQuantityChange, bIsQuantitySum, bReduceQuantity, false);
        }

        /// <summary>
        /// Set state of an order
        /// </summary>
        /// <param name="oPPSOrder">PPS order object (isLoadComponents)</param>
        /// <param name="lStateTypeID">Type of state</param>
        /// <param name="cStateQuantityChange">quantity of state</param>
        /// <param name="bIsQuantitySum">set state quantity</param>
        public static bool gbSetOrderState(ClientInfo oclientinfo, PPSOrder oPPSOrder, int lStateTypeID, decimal cStateQuantityChange, bool bIsQuantitySum, bool bReduceQuantity, bool bReduceState)
        {
            // Holds the tdPPSStateTypes row whose SetState1 to SetState5 flags choose which order
            // states this call touches.
            Recordset rsStateType;
            // Starts as the stored value of the highest flagged state. It is then turned into the
            // target total that the flagged states and the positions are moved to.
            decimal cOrderStateCurrent = 0;
            // The net change this call adds. Later it only decides the State4 marker, and it
            // shrinks when the target is clamped to BaseQuantity.
            decimal cStateQuantity = 0;
            decimal cCurrentQuantity = 0;
            decimal cStateQuantityCompare;
            // The amount cut off when the target exceeds the order's BaseQuantity.
            decimal cStateQuantityReduce = 0;

            // bStateAction is set when any SetState flag is on. bSetPreState is set only by
            // SetState4, which adds confirmation entries and a reload of position states.
            bool bStateAction = false;
            bool bSetPreState = false;

            // After its component and configuration lookup, this decides whether a target above
            // BaseQuantity is clamped and whether State5 receives the unclamped figure.
            int iOverQuantityComplete;
            bool bSetState5;

            // Same zero shortcut as the id overload, needed because callers can reach this
            // overload directly with an already loaded order.
            if (cStateQuantityChange == 0)
                return true;

            // States are loaded before the transaction so that cOrderStateCurrent below starts
            // from stored values. A failure here needs no rollback because nothing has begun yet.
            if (!oPPSOrder.bLoadStates(oclientinfo))
                return false;
            try
            {
                // Everything up to the final commit runs in one transaction. Each failure path
                // rolls back before returning false, and the catch at the end does the same for
                // exceptions.
                oclientinfo.oDataConn.gbBeginTrans(oclientinfo);

                // The before event receives the order object and every call argument. A handler
                // vetoes the change by failing, and its message is added to the client errors.
                DynamicObject oRaiseArgumentsBefore = new DynamicObject();
                oRaiseArgumentsBefore.set_Prop("PPSOrder", oPPSOrder);
                oRaiseArgumentsBefore.set_Prop("StateTypeID", lStateTypeID);
                oRaiseArgumentsBefore.set_Prop("StateQuantityChange", cStateQuantityChange);
                oRaiseArgumentsBefore.set_Prop("IsQuantitySum", bIsQuantitySum);
                oRaiseArgumentsBefore.set_Prop("ReduceQuantity", bReduceQuantity);
                oRaiseArgumentsBefore.set_Prop("ReduceState", bReduceState);
                string strError = "";
                if (!SysEvents.gbRaiseBeforeEventObject(oclientinfo, "PPS", "SetOrderState", "", oRaiseArgumentsBefore, ref strError))
                {
                    oclientinfo.oErrors.bAdd(strError);
                    oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                    return false;
                }
                // A handler may set ReloadOrder on the argument object to ask for a fresh copy.
                // The local oPPSOrder is then replaced, so the object the caller passed in is not
                // the one updated afterwards.
                if (oRaiseArgumentsBefore.get_bProp("ReloadOrder", false))
                {
                    int lPPSOrderID = 0;
                    lPPSOrderID = oPPSOrder.oMember.get_lProp("PPSOrderID", 0);
                    oPPSOrder = new PPSOrder();
                    // The reload uses the two-argument bLoad and then loads the states again,
                    // because every later step reads oStates.
                    if (!oPPSOrder.bLoad(oclientinfo, lPPSOrderID))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                    if (!oPPSOrder.bLoadStates(oclientinfo))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                }

                // The state type row is read through the data cache rather than directly from the
                // table.
                rsStateType = DataMethods.grsGetDBRecordsetCache(oclientinfo,
                                                    "*",
                                                    "tdPPSStateTypes",
                                                    "PPSStateTypeID=" + lStateTypeID.ToString(), "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                // The five checks run in order and each one overwrites cOrderStateCurrent, so the
                // highest flagged state supplies the start value. For example, a type flagging
                // State2 and State3, with State2 = 8 and State3 = 5, starts from 5.
                if (rsStateType.get_Item("SetState1").lValue != 0)
                {
                    cOrderStateCurrent = oPPSOrder.oStates.get_cProp("State1", 0);
                    bStateAction = true;
                }
                if (rsStateType.get_Item("SetState2").lValue != 0)
                {
                    cOrderStateCurrent = oPPSOrder.oStates.get_cProp("State2", 0);
                    bStateAction = true;
                }
                if (rsStateType.get_Item("SetState3").lValue != 0)
                {
                    cOrderStateCurrent = oPPSOrder.oStates.get_cProp("State3", 0);
                    bStateAction = true;
                }
                // Only State4 marks the call as a pre-state step; it still counts as a state
                // action as well.
                if (rsStateType.get_Item("SetState4").lValue != 0)
                {
                    cOrderStateCurrent = oPPSOrder.oStates.get_cProp("State4", 0);
                    bSetPreState = true;
                    bStateAction = true;
                }
                if (rsStateType.get_Item("SetState5").lValue != 0)
                {
                    cOrderStateCurrent = oPPSOrder.oStates.get_cProp("State5", 0);
                    bStateAction = true;
                }

                // In sum mode cStateQuantityChange is the wanted total. Otherwise it is an
                // increment on the current value.
                if (bIsQuantitySum)
                {
                    if (bStateAction)
                    {
                        // Example: a target of 10 with a current value of 6 gives a net change of
                        // 4.
                        cStateQuantity = cStateQuantityChange - cOrderStateCurrent;
                        // If the target is not above the current value, nothing is raised: the
                        // transaction is committed and true is returned. Processing continues with
                        // the lower target only when a reduce flag is set or the order number
                        // contains the *neu* marker.
                        if (cStateQuantity <= 0
                            && !bReduceQuantity && !bReduceState
                            && StringFunctions.InStr(-1, oPPSOrder.oMember.get_sProp("PPSOrderNumber", ""), "*neu*", false) == 0)
                        {
                            oclientinfo.oDataConn.gbCommitTrans(oclientinfo);
                            return true;
                        }
                        // From here cOrderStateCurrent holds the target total, 10 in the example
                        // above.
                        cOrderStateCurrent = cStateQuantityChange;
                    }
                    // For a State4 type the whole target counts as the change, which overrides the
                    // difference computed above.
                    if (bSetPreState)
                    {
                        cStateQuantity = cStateQuantityChange;
                        cOrderStateCurrent = cStateQuantityChange;
                    }
                }
                else
                {
                    // Add mode: a current value of 6 and a change of 4 give a target of 10 and a
                    // net change of 4. A negative change lowers the target the same way.
                    cStateQuantity = cStateQuantityChange;
                    cOrderStateCurrent += cStateQuantityChange;
                }

                // True means a target above BaseQuantity will be clamped down to it.
                bSetState5 = true;
                // The component's OverQuantityComplete is stored offset by one. A value of 0 falls
                // back to the order configuration's property, and any other value is decremented,
                // so 1 becomes 0 and 2 becomes 1.
                iOverQuantityComplete = DataMethods.glGetDBValue(oclientinfo, "OverQuantityComplete", "tdComponents",
                                  "ComponentID=" + oPPSOrder.oMember.get_lProp("ComponentID", 0).ToString(), 0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                if (iOverQuantityComplete == 0) iOverQuantityComplete = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "OverQuantityComplete", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", "")); else iOverQuantityComplete--;
                // With setting 1, a type that flags State2, State3 and State5 together skips
                // clamping, so those states follow the full target.
                if (iOverQuantityComplete == 1)
                {
                    if (rsStateType.get_Item("SetState2").lValue != 0 && rsStateType.get_Item("SetState3").lValue != 0 && rsStateType.get_Item("SetState5").lValue != 0)
                        bSetState5 = false;
                }

                // Clamping example: BaseQuantity 100 and a target of 120 store 120 in
                // StateQuantity_PosReduce and cut 20. That leaves a target of 100 and lowers the
                // net change by 20, for example from 30 to 10.
                if (oPPSOrder.oMember.get_cProp("BaseQuantity", 0) < cOrderStateCurrent)
                {
                    if (bSetState5)
                    {
                        oPPSOrder.oMember.set_Prop("StateQuantity_PosReduce", cOrderStateCurrent);
                        cStateQuantityReduce = cOrderStateCurrent - oPPSOrder.oMember.get_cProp("BaseQuantity", 0);
                        cStateQuantity -= cStateQuantityReduce;
                        cOrderStateCurrent -= cStateQuantityReduce;
                    }
                }

                if (bStateAction)
                {
                    // A State2 type first runs a pre-state action with the target against the
                    // order's current State2. Under auto scheduling that action creates scheduling
                    // entries for the difference.
                    if (rsStateType.get_Item("SetState2").lValue != 0)
                    {
                        if (!mbPreStateAction(oclientinfo, oPPSOrder, 2, lStateTypeID, cOrderStateCurrent, oPPSOrder.oStates.get_cProp("State2", 0)))
                        {
                            oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                            return false;
                        }
                    }
                    // When raising, each flagged state 1 to 3 whose smallest position state lags
                    // behind the target gets a pre-state action. The position minimum is passed as
                    // the quantity and the target as the current quantity, so the difference used
                    // there is, for example, 5 − 10 = −5.
                    if (!bReduceQuantity)
                    {
                        for (int i = 1; i <= 3; i++)
                        {
                            cStateQuantityCompare = 0;
                            if (rsStateType.get_Item("SetState" + i.ToString()).lValue != 0)
                            {
                                cStateQuantityCompare = mcGetMinStatePos(oclientinfo, oPPSOrder, i, cOrderStateCurrent);
                                if (cStateQuantityCompare < cOrderStateCurrent)
                                {
                                    if (!mbPreStateAction(oclientinfo, oPPSOrder, i, lStateTypeID, cStateQuantityCompare, cOrderStateCurrent))
                                    {
                                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                        return false;
                                    }
                                }
                            }
                        }
                    }
                    // The first position update passes true for both flags, ahead of the
                    // confirmation step. A second call with the last flag false follows after the
                    // position states are reloaded.
                    if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oclientinfo, oPPSOrder, oPPSOrder.oPositions, lStateTypeID, cOrderStateCurrent, true, true, default(PPSEnums.wfEnumPPSOrderPosTypes), bReduceQuantity))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                }

                if (bSetPreState)
                {
                    // A State4 type creates confirmation entries for the order at the target
                    // quantity.
                    if (!PPSOrderConfirmFunctions.gbCreatePPSOrderConfirmEntries(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), 0, cOrderStateCurrent, 0, false))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                }

                // Update public states in components
                if (bSetPreState)
                {
                    // Position states are reloaded after confirmation, so that the second position
                    // update and mcGetMinStatePos read what that step stored.
                    foreach (PPSOrderPos oPPSOrderPos in oPPSOrder.oPositions)
                        oPPSOrderPos.bLoadStates(oclientinfo);
                }
                if (bStateAction)
                {
                    if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oclientinfo, oPPSOrder, oPPSOrder.oPositions, lStateTypeID, cOrderStateCurrent, true, false, default(PPSEnums.wfEnumPPSOrderPosTypes), bReduceQuantity))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                }

                // j is shared by both loops below.
                int j = 0;
                if (!bReduceQuantity)
                {
                    // Raising walks states 1 to 5 upward, so each lower state is written and acted
                    // on before the higher ones.
                    for (j = 1; j <= 5; j++)
                    {
                        cStateQuantityCompare = 0;
                        if (rsStateType.get_Item("SetState" + j.ToString()).lValue != 0)
                        {
                            // The value before this call. It is passed as the current quantity to
                            // the check, the write and the action, whereas cOrderStateCurrent is
                            // the target.
                            decimal cCurrentStateQuantity  = oPPSOrder.oStates.get_cProp("State" + j.ToString(), 0);
                            // An order still carrying exactly the placeholder number PA*Neu* gets
                            // a real number and is saved when State1 is set, unless the order is
                            // temporary.
                            if (j == 1 && oPPSOrder.oMember.get_sProp("PPSOrderNumber", "") == "PA*Neu*"
                                && !oPPSOrder.oMember.get_bProp("IsTemporary", false))
                            {
                                oPPSOrder.oMember.set_Prop("PPSOrderNumber", PPSOrderFunctions.gsGetNewPPSOrderNumber(oclientinfo));
                                if (!oPPSOrder.bSave(oclientinfo))
                                {
                                    oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                    return false;
                                }
                            }
                            // State4 is kept as a marker rather than a quantity. While it is 0 and
                            // the net change is positive or exactly −1, it becomes −1 both in the
                            // database and in memory, and no check or action runs for it.
                            if (j == 4)
                            {
                                if (cCurrentStateQuantity == 0 && (cStateQuantity == -1 || cStateQuantity > 0))
                                {
                                    mbSetStateQuantity(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), "State4", -1, cCurrentStateQuantity);
                                    oPPSOrder.oStates.set_Prop("State4", -1);
                                }
                            }
                            else
                            {
                                // The order states follow the smallest position state, measured in
                                // order units. When the order has no positions, or
                                // NoMinPosQuantityStateCalcuation is set for its configuration,
                                // they take the target directly.
                                if (oPPSOrder.oPositions.lCount() == 0
                                    || PPSOrderFunctions.glGetPPSProperty(oclientinfo, "NoMinPosQuantityStateCalcuation", 0, oPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0)) != 0)
                                    cStateQuantityCompare = cOrderStateCurrent;
                                else
                                    cStateQuantityCompare = mcGetMinStatePos(oclientinfo, oPPSOrder, j, cOrderStateCurrent);
                                // With over-quantity setting 0 and a clamp recorded, State5
                                // receives the unclamped total: 120 in the clamping example, while
                                // the other states use 100.
                                if (j == 5 && iOverQuantityComplete == 0 && oPPSOrder.oMember.get_cProp("StateQuantity_PosReduce", 0) > 0)
                                    cStateQuantityCompare = oPPSOrder.oMember.get_cProp("StateQuantity_PosReduce", 0);

                                // For each state the steps run in this order: check preconditions,
                                // write the stored value and its journal delta, mirror the value
                                // in oStates, then run the configured action with the old and new
                                // quantity. Any failure rolls back the whole call.
                                if (!mbCheckStateAction(oclientinfo, oPPSOrder, j, lStateTypeID, cStateQuantityCompare, cCurrentStateQuantity))
                                {
                                    oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                    return false;
                                }
                                if (!mbSetStateQuantity(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), "State" + j.ToString(), cStateQuantityCompare, cCurrentStateQuantity))
                                {
                                    oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                    return false;
                                }
                                // Mirrors the stored value so that the auto-close test below reads
                                // the new figure.
                                oPPSOrder.oStates.set_Prop("State" + j.ToString(), cStateQuantityCompare);
                                if (!mbSetStateAction(oclientinfo, oPPSOrder, j, lStateTypeID, cStateQuantityCompare, cCurrentStateQuantity))
                                {
                                    oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                    return false;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Reducing walks states 3 down to 1 and always uses the position minimum.
                    // States 4 and 5 and the NoMinPos setting play no part here.
                    for (j = 3; j >= 1; j += -1)
                    {
                        cStateQuantityCompare = 0;
                        if (rsStateType.get_Item("SetState" + j.ToString()).lValue != 0)
                        {
                            cCurrentQuantity = oPPSOrder.oStates.get_cProp("State" + j.ToString(), 0);
                            cStateQuantityCompare = mcGetMinStatePos(oclientinfo, oPPSOrder, j, cOrderStateCurrent);
                            if (!mbCheckStateAction(oclientinfo, oPPSOrder, j, lStateTypeID, cStateQuantityCompare, cCurrentQuantity))
                            {
                                oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                return false;
                            }
                            if (!mbSetStateQuantity(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), "State" + j.ToString(), cStateQuantityCompare, cCurrentQuantity))
                            {
                                oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                return false;
                            }
                            oPPSOrder.oStates.set_Prop("State" + j.ToString(), cStateQuantityCompare);
                            if (!mbSetStateAction(oclientinfo, oPPSOrder, j, lStateTypeID, cStateQuantityCompare, cCurrentQuantity))
                            {
                                oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                return false;
                            }
                        }
                    }
                }

                // Auto close needs a positive State1 that State5 has reached: State1 3 with State5
                // 3 closes the order, State5 2 does not. The configuration's PPSOrderAutoClose
                // must also be true.
                if (oPPSOrder.oStates.get_cProp("State1", 0) <= oPPSOrder.oStates.get_cProp("State5", 0)
                    && oPPSOrder.oStates.get_cProp("State1", 0) > 0)
                {
                    if (PPSOrderFunctions.glGetPPSProperty(oclientinfo, "PPSOrderAutoClose", 0, oPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0)) == (int) Sys.Tools.PublicEnums.TrueFalseValue.True)
                    {
                        oPPSOrder.oMember.set_Prop("IsClosed", (int)Sys.Tools.PublicEnums.TrueFalseValue.True);
                        if (!PPSOrderFunctions.gbSetClosed(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), oPPSOrder.oMember.get_lProp("IsClosed", 0)))
                        {
                            oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                            return false;
                        }
                    }
                }


                // A failing after-event handler still rolls back every state write made above.
                strError = "";
                DynamicObject oRaiseArgumentsAfter = new DynamicObject();
                oRaiseArgumentsAfter.set_Prop("PPSOrder", oPPSOrder);
                oRaiseArgumentsAfter.set_Prop("StateTypeID", lStateTypeID);
                oRaiseArgumentsAfter.set_Prop("StateQuantityChange", cStateQuantityChange);
                oRaiseArgumentsAfter.set_Prop("IsQuantitySum", bIsQuantitySum);
                oRaiseArgumentsAfter.set_Prop("ReduceQuantity", bReduceQuantity);
                oRaiseArgumentsAfter.set_Prop("ReduceState", bReduceState);
                if (!SysEvents.gbRaiseAfterEventObject(oclientinfo, "PPS", "SetOrderState", "", oRaiseArgumentsAfter, ref strError))
                {
                    oclientinfo.oErrors.bAdd(strError);
                    oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                    return false;
                }


                // Commits all order, position, journal and action changes together.
                oclientinfo.oDataConn.gbCommitTrans(oclientinfo);
                return true;
            }
            catch
            {
                // Any exception rolls back and returns false; no message is added at this level.
                oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                return false;
            }
        }

        /// <summary>
        /// Statusaktionen für Auftrag aktualisieren
        /// </summary>
        public static bool gbUpdateStateAction(ClientInfo oclientInfo, PPSOrder oPPSOrder, int lStateID)
        {
            // Re-runs only the not-confirmed-planning part of a state's action, and only when the
            // order's state lStateID is already positive. It passes a planning change of zero. The
            // other action columns are ignored, and no transaction is opened here.
            try
            {
                Recordset rsStateAction = DataMethods.grsGetDBRecordsetCache(oclientInfo,
                                                    "*",
                                                    "tdPPSStateActions",
                                                    "StateID=" + lStateID.ToString(), "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                if (rsStateAction.get_Item("ChangePlanningNotConfirmedOrder").lValue != 0)
                {
                    // The configuration property must equal the True enum value exactly; any other
                    // nonzero value skips the update.
                    if (PPSOrderFunctions.glGetPPSProperty(oclientInfo, "UsePlanningNotConfirmed", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", "")) == (int)Sys.Tools.PublicEnums.TrueFalseValue.True)
                    {
                        // States are loaded fresh so the positive-quantity test uses stored
                        // values.
                        if (!oPPSOrder.bLoadStates(oclientInfo))
                            return false;
                        if (oPPSOrder.oStates.get_cProp("State" + lStateID.ToString(), 0) > 0)
                        {
                            // The delivery date is saved before gbOrderSetState1DeliveryDate and
                            // put back on the object afterwards. The planning update may therefore
                            // run with a different date without changing the order's in-memory
                            // value.
                            DateTime dtDeliveryDate = oPPSOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0));
                            if (!PPSOrderProductPlannungFunctions.gbOrderSetState1DeliveryDate(oclientInfo, oPPSOrder))
                                return false;
                            if (!PPSOrderProductPlannungFunctions.gbOrderChangeProductPlanning(oclientInfo, oPPSOrder, 0, false))
                                return false;
                            oPPSOrder.oMember.set_Prop("DeliveryDate", dtDeliveryDate);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions become a translated message plus the exception text, and the method
                // returns false.
                oclientInfo.oErrors.bAdd(Dictionary.gsTranslate(oclientInfo, "unbekannter Fehler bei Aktualisieren des Auftragsstatus (State):") + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Positionsstatus zurücksetzen
        /// </summary>
        /// <param name="oPPSOrder"></param>
        /// <param name="sStateField"></param>
        public static bool gbClearOrderState(ClientInfo oclientinfo, PPSOrder oPPSOrder, string sStateField)
        {
            // Clears one state field on every position first, then writes 0 to the same field of
            // the order. It opens no transaction of its own, so a failure after the position step
            // leaves that step stored unless the caller rolls back.
            try
            {
                if (!PPSOrderPosStateFunctions.gbClearState(oclientinfo, oPPSOrder.oPositions, sStateField))
                    return false;

                // The old value for the journal delta is read from oMember as a whole number, so
                // the journal records 0 minus that value.
                if (!mbSetStateQuantity(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), sStateField, 0, oPPSOrder.oMember.get_lProp(sStateField, 0)))
                    return false;

                return true;
            }
            catch (Exception ex)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler beim korrigieren des Positionsstatus (State):") + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Reset state of an order
        /// </summary>
        /// <param name="lPPSOrderID">PPS order id</param>
        /// <param name="lStateTypeID">type of state</param>
        public static bool gbReSetOrderState(ClientInfo oclientinfo, int lPPSOrderID, int lStateTypeID)
        {
            Recordset rsStateType;
            decimal cStateQuantityCurrent;
            // The order is loaded before the transaction begins; a failed load returns false with
            // nothing to roll back.
            PPSOrder oPPSOrder = new PPSOrder();

            if (!oPPSOrder.bLoad(oclientinfo, lPPSOrderID, false, true))
                return false;

            try
            {
                // All resets below share one transaction, which is committed only after every
                // flagged state has been cleared.
                oclientinfo.oDataConn.gbBeginTrans(oclientinfo);
                rsStateType = DataMethods.grsGetDBRecordsetCache(oclientinfo,
                                                    "*",
                                                    "tdPPSStateTypes",
                                                    "PPSStateTypeID=" + lStateTypeID.ToString(), "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                // Position states are reset before any order state, inside the same transaction.
                if (!PPSOrderPosStateFunctions.gbReSetState(oclientinfo, oPPSOrder, oPPSOrder.oPositions, lStateTypeID))
                {
                    oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                    return false;
                }

                // Flagged states are cleared from 5 down to 1. Each mbReSetStateAction therefore
                // still finds the stored values of the states below it, which it reads to rebuild
                // planning and scheduling.
                if (rsStateType.get_Item("SetState5").lValue != 0)
                {
                    cStateQuantityCurrent = oPPSOrder.oStates.get_cProp("State5", 0);

                    if (!mbSetStateQuantity(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), "State5", 0, cStateQuantityCurrent))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                    oPPSOrder.oStates.set_Prop("State5", 0);
                    if (!mbReSetStateAction(oclientinfo, oPPSOrder, 5, lStateTypeID))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                }
                // State4 gets no reset action.
                if (rsStateType.get_Item("SetState4").lValue != 0)
                {
                    cStateQuantityCurrent = oPPSOrder.oStates.get_cProp("State4", 0);

                    mbSetStateQuantity(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), "State4", 0, cStateQuantityCurrent);
                    oPPSOrder.oStates.set_Prop("State4", -1);
                }
                if (rsStateType.get_Item("SetState3").lValue != 0)
                {
                    cStateQuantityCurrent = oPPSOrder.oStates.get_cProp("State3", 0);

                    if (!mbSetStateQuantity(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), "State3", 0, cStateQuantityCurrent))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                    oPPSOrder.oStates.set_Prop("State3", 0);
                    if (!mbReSetStateAction(oclientinfo, oPPSOrder, 3, lStateTypeID))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                }
                if (rsStateType.get_Item("SetState2").lValue != 0)
                {
                    cStateQuantityCurrent = oPPSOrder.oStates.get_cProp("State2", 0);

                    if (!mbSetStateQuantity(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), "State2", 0, cStateQuantityCurrent))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                    oPPSOrder.oStates.set_Prop("State2", 0);
                    if (!mbReSetStateAction(oclientinfo, oPPSOrder, 2, lStateTypeID))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                }
                if (rsStateType.get_Item("SetState1").lValue != 0)
                {
                    cStateQuantityCurrent = oPPSOrder.oStates.get_cProp("State1", 0);

                    if (!mbSetStateQuantity(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), "State1", 0, cStateQuantityCurrent))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                    oPPSOrder.oStates.set_Prop("State1", 0);
                    if (!mbReSetStateAction(oclientinfo, oPPSOrder, 1, lStateTypeID))
                    {
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                }

                // Commits the position resets, order states, journal deltas and reset actions
                // together.
                oclientinfo.oDataConn.gbCommitTrans(oclientinfo);
                return true;
            }
            catch
            {
                // Exceptions roll back and return false without adding a message.
                oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                return false;
            }
        }

        /// <summary>
        /// Marks State4 as −1 outside any transaction. Because mbSetStateQuantity counts State4's
        /// old value as 0, the journal row receives −1.
        /// </summary>
        public static bool gbSetOrderState4(ClientInfo oclientinfo, int lPPSOrderID)
        {
            return mbSetStateQuantity(oclientinfo, lPPSOrderID, "State4", -1, -1);
        }

        /// <summary>
        /// Returns the id of the state type flagged IsStartState = −1, read through the cache, or 0
        /// when there is none.
        /// </summary>
        public static int glGetPPSStateTypeIDStart(ClientInfo oClientinfo)
        {
            return DataMethods.glGetDBValue(oClientinfo,
                "PPSStateTypeID",
                "tdPPSStateTypes",
                "IsStartState=-1",
                0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
        }

        /// <summary>
        /// Writes one state column of tdPPSOrderStates and records the change in the order's
        /// current journal row, between SetOrderStateQuantity before and after events. It opens no
        /// transaction, so the caller's transaction covers both writes. A failing before-event
        /// handler stops it before any write.
        /// </summary>
        private static bool mbSetStateQuantity(ClientInfo oclientinfo, int lPPSOrderID, string sStateField, decimal cQuantity, decimal cCurrentQuantity)
        {
            bool bExists;
            string strSql;
            int lJournalID;

            DynamicObject oRaiseArguments = new DynamicObject();
            try
            {
                oRaiseArguments = new DynamicObject();
                oRaiseArguments.set_Prop("PPSOrderID", lPPSOrderID);
                oRaiseArguments.set_Prop("StateField", sStateField);
                oRaiseArguments.set_Prop("Quantity", cQuantity);
                oRaiseArguments.set_Prop("CurrentQuantity", cCurrentQuantity);
                string strError = "";
                if (!SysEvents.gbRaiseBeforeEventObject(oclientinfo, "PPS", "SetOrderStateQuantity", "", oRaiseArguments, ref strError))
                {
                    oclientinfo.oErrors.bAdd(strError);
                    return false;
                }

                // The existence check decides between updating the order's state row and inserting
                // it.
                bExists = DataMethods.gbDBExists(oclientinfo,
                                                "PPSOrderID",
                                                "tdPPSOrderStates",
                                                "PPSOrderID=" + lPPSOrderID.ToString(),
                                                Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                if (bExists)
                {
                    // An update that affects no row counts as a failure and adds a translated
                    // message with the order id.
                    if (DataMethods2.glDBUpdate(oclientinfo, "tdPPSOrderStates",
                                                    sStateField + "=" + Sys.Tools.DataTypeFunctions.Str(cQuantity),
                                                    "PPSOrderID=" + lPPSOrderID.ToString()) == 0)
                    {
                        oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler bei Aktualisieren des Auftragsstatus:") + lPPSOrderID.ToString());
                        return false;
                    }
                }
                else
                {
                    // A new row carries only PPSOrderID and the one state column being set; any
                    // other columns take their database defaults.
                    strSql = "Insert tdPPSOrderStates(PPSOrderID,$1$) VALUES($2$,$3$)";
                    strSql = strSql.Replace("$1$", sStateField, true);
                    strSql = strSql.Replace("$2$", lPPSOrderID, true);
                    strSql = strSql.Replace("$3$", Sys.Tools.DataTypeFunctions.Str(cQuantity), true);
                    if (DataMethods2.glDBExecute(oclientinfo, strSql) == 0)
                    {
                        oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler bei Einfügen des Auftragsstatus:") + lPPSOrderID.ToString());
                        return false;
                    }
                }

                // Update current journal
                lJournalID = oclientinfo.oSessionCache.glGetValue("PPS", "CurrentJournal_" + lPPSOrderID.ToString(), "JournalID", 0);
                // The journal id is kept in the session cache under CurrentJournal_ plus the order
                // id. The first write in a session takes a new record id, and later writes for the
                // same order reuse that journal row.
                if (lJournalID == 0)
                {
                    lJournalID = RecordID.glGetNextRecordID(oclientinfo, "tdPPSJournals");
                    oclientinfo.oSessionCache.gbSetValue("PPS", "CurrentJournal_" + lPPSOrderID.ToString(), "JournalID", lJournalID);
                }

                // For the State4 marker the journal gets the new value itself rather than a
                // difference.
                if (sStateField == "State4") cCurrentQuantity = 0;


                bExists = DataMethods.gbDBExists(oclientinfo,
                                                "PPSJournalID",
                                                "tdPPSJournalOrderStates",
                                                "PPSJournalID=" + lJournalID.ToString(),
                                                Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                // On an existing journal row this column is set to this call's delta, replacing
                // what an earlier write to the same field stored there. For example, State2 going
                // from 6 to 10 writes 4.
                if (bExists)
                {
                    if (DataMethods2.glDBUpdate(oclientinfo, "tdPPSJournalOrderStates",
                                                    sStateField + "=" + Sys.Tools.DataTypeFunctions.Str(cQuantity - cCurrentQuantity),
                                                    "PPSJournalID=" + lJournalID.ToString()) == 0)
                    {
                        oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler bei Aktualisieren des Auftragsjournals:") + lPPSOrderID.ToString());
                        return false;
                    }
                }
                else
                {
                    // A new journal row also records the current user and the local time of the
                    // write.
                    strSql = "Insert tdPPSJournalOrderStates(PPSJournalID,PPSOrderID,$1$,ChangeUser,ChangeDate) VALUES($4$,$2$,$3$,$5$,$6$)";
                    strSql = strSql.Replace("$1$", sStateField, true);
                    strSql = strSql.Replace("$2$", lPPSOrderID, true);
                    strSql = strSql.Replace("$3$", Sys.Tools.DataTypeFunctions.Str(cQuantity - cCurrentQuantity), true);
                    strSql = strSql.Replace("$4$", lJournalID, true);
                    strSql = strSql.Replace("$5$", DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser), true);
                    strSql = strSql.Replace("$6$", DataTools.gsDateTime2Sql(DateTime.Now), true);
                    if (DataMethods2.glDBExecute(oclientinfo, strSql) == 0)
                    {
                        oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler bei Einfügen des Auftragsjournals:") + lPPSOrderID.ToString());
                        return false;
                    }
                }

                // The after event carries the same four values as the before event; a failing
                // handler makes the method return false after both writes.
                oRaiseArguments = new DynamicObject();
                oRaiseArguments.set_Prop("PPSOrderID", lPPSOrderID);
                oRaiseArguments.set_Prop("StateField", sStateField);
                oRaiseArguments.set_Prop("Quantity", cQuantity);
                oRaiseArguments.set_Prop("CurrentQuantity", cCurrentQuantity);
                strError = "";
                if (!SysEvents.gbRaiseAfterEventObject(oclientinfo, "PPS", "SetOrderStateQuantity", "", oRaiseArguments, ref strError))
                {
                    oclientinfo.oErrors.bAdd(strError);
                    return false;
                }
                return true;
            }
            catch
            {
                // Exceptions add a translated message with the order id, and the method returns
                // false.
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Fehler bei Einfügen des Positionsstatus:") + lPPSOrderID.ToString());
                return false;
            }
        }
        /// <summary>
        /// Runs the follow-up work configured in tdPPSStateActions for one order state whose
        /// quantity changed: not-confirmed planning, product planning with scheduling, stock
        /// booking, external production and resource reset. The SetOrderStateAction after event
        /// closes it. Each part is selected by its own column of the action row.
        /// </summary>
        private static bool mbSetStateAction(ClientInfo oClientinfo, PPSOrder oPPSOrder, 
            int lStateID, int lStateTypeID, decimal cQuantity, decimal cCurrentQuantity)
        {
            Recordset rsStateAction;
            decimal cQuantityChange;
            DateTime dtDeliverydate;
            DynamicObject oRaiseArguments = new DynamicObject();

            try
            {
                // An unchanged quantity means there is nothing to act on, so true is returned
                // without reading the action row.
                if (cQuantity == cCurrentQuantity)
                    return true;

                rsStateAction = DataMethods.grsGetDBRecordsetCache(oClientinfo,
                                                    "*",
                                                    "tdPPSStateActions",
                                                    "StateID=" + lStateID.ToString(), "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                // This column acts as a signed multiplier on the change. A value of −1 with a
                // change from 6 to 10 passes −4 to the planning update, and the delivery date is
                // restored on the object afterwards.
                if (rsStateAction.get_Item("ChangePlanningNotConfirmedOrder").lValue != 0)
                {
                    if (PPSOrderFunctions.glGetPPSProperty(oClientinfo, "UsePlanningNotConfirmed", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", "")) == (int)Sys.Tools.PublicEnums.TrueFalseValue.True)
                    {
                        dtDeliverydate = oPPSOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0));
                        if (!PPSOrderProductPlannungFunctions.gbOrderSetState1DeliveryDate(oClientinfo, oPPSOrder))
                            return false;
                        if (!PPSOrderProductPlannungFunctions.gbOrderChangeProductPlanning(oClientinfo, oPPSOrder,
                            rsStateAction.get_Item("ChangePlanningNotConfirmedOrder").lValue * (cQuantity - cCurrentQuantity), false))
                            return false;
                        oPPSOrder.oMember.set_Prop("DeliveryDate", dtDeliverydate);
                    }
                }
                // A positive column value submits scheduling first. The planning update below then
                // uses the column value times the change.
                if (rsStateAction.get_Item("ChangeProductPlanningOrder").lValue != 0)
                {
                    cQuantityChange = cQuantity - cCurrentQuantity;
                    if (rsStateAction.get_Item("ChangeProductPlanningOrder").lValue > 0)
                    {
                        if (!PPSOrderScheduleFunctions.gbSubmitScheduling(oClientinfo, oPPSOrder))
                            return false;
                    }
                    // A missing delivery date is filled from the latest EndDate in the current
                    // user's temporary scheduling rows for this order, with today as the default.
                    // If the date is still missing, it is set to today.
                    if (oPPSOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0)) == Sys.Tools.DataTypeFunctions.dtNull)
                        oPPSOrder.oMember.set_Prop("DeliveryDate", DataMethods.gdtGetDBValue(oClientinfo, "max(EndDate)",
                            "tsTempPPSScheduling", "UserInitials=" + DataTools.gsStr2Sql(oClientinfo.oClientProperties.sCurrentUser)
                            + " And PPSOrderID=" + oPPSOrder.oMember.get_lProp("PPSOrderID", 0).ToString(), DateTime.Today, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache));

                    if (oPPSOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0)) == Sys.Tools.DataTypeFunctions.dtNull)
                        oPPSOrder.oMember.set_Prop("DeliveryDate", DateTime.Today);
                    cQuantityChange = rsStateAction.get_Item("ChangeProductPlanningOrder").lValue * cQuantityChange;
                    if (!PPSOrderProductPlannungFunctions.gbOrderChangeProductPlanning(oClientinfo, oPPSOrder, cQuantityChange, true))
                        return false;
                    // The order is saved so that the delivery date set above is stored.
                    if (!oPPSOrder.bSave(oClientinfo))
                        return false;
                }
                // Journal cost information is set with the new quantity before any stock booking.
                if (rsStateAction.get_Item("ChangeStockOrder").lValue != 0)
                {
                    if (!PPSOrderCalculationFunctions.gbSetJournalCostInfo(oClientinfo, oPPSOrder, cQuantity))
                        return false;
                    cQuantityChange = cQuantity - cCurrentQuantity;
                    // Stock handling runs only for orders without an external position.
                    PPSOrderPos oOdExternalPos = oPPSOrder.oGetExternal(oClientinfo);
                    if (oOdExternalPos == null)
                    {
                        // A missing inbound warehouse is taken from the product's default before
                        // stock entries are made.
                        if (oPPSOrder.oMember.get_lProp("WarehouseIn", 0) == 0)
                            oPPSOrder.oMember.set_Prop("WarehouseIn", PPSOrderStockFunctions.glGetWarehouseIn(oClientinfo, oPPSOrder.oMember.get_lProp("ProductID", 0)));

                        // Stock-in entries for the change are created when either the order
                        // configuration or the session's general PPS properties turn AutoStockIn
                        // on.
                        if (PPSOrderFunctions.glGetPPSProperty(oClientinfo, "AutoStockIn", 0, oPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0)) == (int)Sys.Tools.PublicEnums.TrueFalseValue.True
                            || oClientinfo.oSessionCache.glGetValue("PPSGeneralProperties", "PropertyValue", "AutoStockIn", 0) != 0)
                        {
                            if (!PPSOrderStockFunctions.gbCreateStockInEntries(oClientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), cQuantityChange))
                                return false;
                        }
                        // The stock amount comes from the ChangeProductPlanningOrder column: a
                        // value of 1 with a change from 6 to 10 gives −4, and a value of 0 gives
                        // 0.
                        if (!PPSOrderStockFunctions.gbOrderChangeStock(oClientinfo, oPPSOrder,
                            rsStateAction.get_Item("ChangeProductPlanningOrder").lValue * -1 * (cQuantity - cCurrentQuantity),
                            cQuantity))
                            return false;
                    }
                }
                // External production orders are created only when the order has an external
                // position.
                if (rsStateAction.get_Item("CreateExternal").lValue == (int)Sys.Tools.PublicEnums.TrueFalseValue.True)
                {
                    PPSOrderPos oPPSOrderPos = oPPSOrder.oGetExternal(oClientinfo);
                    if (oPPSOrderPos != null)
                    {
                        if (!PPSOrderExternalProductionFunctions.gbCreateExternalOrder(oClientinfo, oPPSOrder, oPPSOrderPos, cQuantity, cCurrentQuantity))
                            return false;
                    }
                }
                if (rsStateAction.get_Item("ResetResources").lValue != 0)
                {
                    if (!PPSOrderScheduleFunctions.gbResetScheduledResources(oClientinfo, oPPSOrder))
                        return false;
                }

                // The after event carries the order object under PPSOrderID, the state and state
                // type ids, both quantities and the action row under rs.
                oRaiseArguments = new DynamicObject();
                oRaiseArguments.set_Prop("PPSOrderID", oPPSOrder);
                oRaiseArguments.set_Prop("StateID", lStateID);
                oRaiseArguments.set_Prop("StateTypeID", lStateTypeID);
                oRaiseArguments.set_Prop("Quantity", cQuantity);
                oRaiseArguments.set_Prop("CurrentQuantity", cCurrentQuantity);
                oRaiseArguments.set_Prop("rs", rsStateAction);
                string strError = "";
                if (!SysEvents.gbRaiseAfterEventObject(oClientinfo, "PPS", "SetOrderStateAction", "", oRaiseArguments, ref strError))
                {
                    oClientinfo.oErrors.bAdd(strError);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions add a translated message with the exception text, and the method
                // returns false.
                oClientinfo.oErrors.bAdd(Dictionary.gsTranslate(oClientinfo, "unbekannter Fehler bei Einfügen des Auftragsstatus (State):") + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs the scheduling part of a state's action ahead of the state write, then raises
        /// ChangeOrderPreStateAction. Scheduling happens only when the quantity differs, auto
        /// scheduling is on and the order is not kept together with one already scheduled in this
        /// session.
        /// </summary>
        private static bool mbPreStateAction(ClientInfo oclientinfo, PPSOrder oPPSOrder, int lStateID, int lStateTypeID, decimal cQuantity, decimal cCurrentQuantity)
        {
            Recordset rsStateAction;
            decimal cQuantityChange;
            DynamicObject oRaiseArguments = new DynamicObject();

            try
            {
                // An unchanged quantity returns true without reading the action row or raising the
                // event.
                if (cQuantity == cCurrentQuantity)
                    return true;

                rsStateAction = DataMethods.grsGetDBRecordsetCache(oclientinfo,
                                                    "*",
                                                    "tdPPSStateActions",
                                                    "StateID=" + lStateID.ToString(), "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                if (rsStateAction.get_Item("ChangeProductPlanningOrder").lValue != 0)
                {
                    cQuantityChange = cQuantity - cCurrentQuantity;
                    bool bAutoScheduling = false;
                    // Auto scheduling is on when either the session's general PPS properties or
                    // the order configuration sets AutoScheduling to True.
                    bAutoScheduling = oclientinfo.oSessionCache.glGetValue("PPSGeneralProperties", "PropertyValue", "AutoScheduling", 0) == (int)Sys.Tools.PublicEnums.TrueFalseValue.True
                        || PPSOrderFunctions.glGetPPSProperty(oclientinfo, "AutoScheduling", 0, oPPSOrder.oMember.get_lProp("PPSOrderConfigID",0)) == (int)Sys.Tools.PublicEnums.TrueFalseValue.True;
                    if (bAutoScheduling)
                    {
                        bool bKeepTogether = false;
                        // A session-wide string of ";id;" entries listing the orders already
                        // scheduled here during this session.
                        string sMainPPSOrders = oclientinfo.oSessionCache.gsGetValue("PPSOrderStateFunctions", "PreStateAction", "MainPPSOrders", "");
                        // Keep-together matching applies when either default keep-together
                        // property is nonzero, or KeepTogetherState2 is nonzero, for the order's
                        // configuration.
                        if (!(PPSOrderFunctions.glGetPPSProperty(oclientinfo, "DefaultKeepTogetherStandardComponents", 0, oPPSOrder.oMember.get_lProp("PPSOrderConfigID",0)) == 0
                                && PPSOrderFunctions.glGetPPSProperty(oclientinfo, "DefaultKeepTogetherChangedComponents", 0, oPPSOrder.oMember.get_lProp("PPSOrderConfigID",0)) == 0)
                            || PPSOrderFunctions.glGetPPSProperty(oclientinfo, "KeepTogetherState2", 0, oPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0)) != 0)
                        {
                            // Matching uses the order's MainPPSOrderID wrapped in semicolons. For
                            // example, a list containing ";17;" matches an order whose main order
                            // id is 17.
                            if (StringFunctions.InStr(-1, sMainPPSOrders, ";" + oPPSOrder.oMember.get_lProp("MainPPSOrderID",0).ToString()+";", false)>0)
                                bKeepTogether = true;
                        }

                        // Scheduling entries are created only when the order is not kept together
                        // and the column is exactly 1. The order's own id is then appended, so a
                        // later order whose MainPPSOrderID equals it will be kept together.
                        if (!bKeepTogether && rsStateAction.get_Item("ChangeProductPlanningOrder").lValue == 1)
                        {
                            if (!PPSOrderScheduleFunctions.gbCreatePPSOrderSchedulingEntries(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0), cQuantityChange))
                                return false;
                            if (!PPSOrderScheduleFunctions.gbSetPPSOrderSchedulingValues(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID", 0)))
                                return false;
                            oclientinfo.oSessionCache.gbSetValue("PPSOrderStateFunctions", "PreStateAction", "MainPPSOrders", sMainPPSOrders + ";" + oPPSOrder.lPPSOrderID.ToString() + ";");
                        }
                    }
                }

                // The event arguments match those of SetOrderStateAction, minus any result of the
                // scheduling step.
                oRaiseArguments = new DynamicObject();
                oRaiseArguments.set_Prop("PPSOrderID", oPPSOrder);
                oRaiseArguments.set_Prop("StateID", lStateID);
                oRaiseArguments.set_Prop("StateTypeID", lStateTypeID);
                oRaiseArguments.set_Prop("Quantity", cQuantity);
                oRaiseArguments.set_Prop("CurrentQuantity", cCurrentQuantity);
                oRaiseArguments.set_Prop("rs", rsStateAction);
                string strError = "";
                if (!SysEvents.gbRaiseAfterEventObject(oclientinfo, "PPS", "ChangeOrderPreStateAction", "", oRaiseArguments, ref strError))
                {
                    oclientinfo.oErrors.bAdd(strError);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei vorabsetzen des Auftragsstatus (State):") + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Undoes a state's configured effects after that state was cleared. It trims other states
        /// that journal rows pushed past the order quantity, resets the sales order when State1 is
        /// reset, and rolls back planning, scheduling and stock. It ends with the
        /// ResetOrderStateAction event.
        /// </summary>
        private static bool mbReSetStateAction(ClientInfo oclientinfo, PPSOrder oPPSOrder, int lStateID, int lStateTypeID)
        {
            Recordset rsStateAction;
            string strWhere;
            string strError;
            decimal cStateQuantityCurrent;
            DynamicObject oRaiseArguments = new DynamicObject();

            try
            {
                rsStateAction = DataMethods.grsGetDBRecordsetCache(oclientinfo,
                                                    "*",
                                                    "tdPPSStateActions",
                                                    "StateID=" + lStateID.ToString(), "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                // Selects journal rows where the reset state and at least one other state are
                // nonzero. The default case "1=2" matches no row.
                switch (lStateID)
                {
                    case 1:
                        strWhere = "State1<>0 AND (State2<>0 OR State3<>0 OR State4<>0 OR State5<>0)";
                        break;
                    case 2:
                        strWhere = "State2<>0 AND (State1<>0 OR State3<>0 OR State4<>0 OR State5<>0)";
                        break;
                    case 3:
                        strWhere = "State3<>0 AND (State1<>0 OR State2<>0 OR State4<>0 OR State5<>0)";
                        break;
                    case 4:
                        strWhere = "State4<>0 AND (State1<>0 OR State2<>0 OR State3<>0 OR State5<>0)";
                        break;
                    case 5:
                            strWhere = "State5<>0 AND (State1<>0 OR State2<>0 OR State3<>0 OR State4<>0)";
                            break;
                    default:
                        strWhere = "1=2";
                        break;
                }

                // The sums are taken without grouping, so the recordset holds one row and the loop
                // body runs once.
                Recordset rsJournalLog = DataMethods.grsGetDBRecordset(oclientinfo,
                    "SUM(State1) as State1,SUM(State2) as State2,SUM(State3) as State3,SUM(State4) as State4,SUM(State5) as State5", 
                    "tdPPSJournalOrderStates", DataTools.gsClauseAnd(strWhere, "PPSOrderID=" + oPPSOrder.lPPSOrderID.ToString()), "", "",
                    Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                decimal cJournalState;
                decimal cState;
                decimal cNewState;
                while (!rsJournalLog.EOF)
                {
                    for (int i = 1; i <= 5; i++)
                    {
                        if (i != lStateID)
                        {
                            // The total of this state over all of the order's journal rows, not
                            // only the filtered ones.
                            cJournalState = DataMethods.gcGetDBValue(oclientinfo, "SUM(State" + i.ToString() + ")",
                                "tdPPSJournalOrderStates", "PPSOrderID=" + oPPSOrder.lPPSOrderID.ToString(), 0,
                                Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                            // Example: OrderQuantity 100, journal total 120 and a filtered sum of
                            // 20 lower a current State3 of 120 to 100. A result below 0 is stored
                            // as 0.
                            if (rsJournalLog.get_Item("State" + i.ToString()).cValue > 0
                                && cJournalState > oPPSOrder.oMember.get_cProp("OrderQuantity",0))
                            {
                                cState = oPPSOrder.oStates.get_cProp("State" + i.ToString(), 0);
                                cNewState = cState - rsJournalLog.get_Item("State" + i.ToString()).cValue;
                                if (cNewState < 0 )
                                    cNewState = 0;
                                if (!mbSetStateQuantity(oclientinfo, oPPSOrder.lPPSOrderID, "State" + i.ToString(),
                                    cNewState, oPPSOrder.oStates.get_cProp("State" + i.ToString(), 0)))
                                    return false;
                            }
                        }
                    }
                    rsJournalLog.MoveNext();
                }

                // The quantity to re-plan is the state just below. If that value is not positive,
                // the one two below is used: resetting State5 with State4 at −1 reads State3.
                if (lStateID - 1 > 0)
                {
                    cStateQuantityCurrent = DataMethods.gcGetDBValue(oclientinfo,
                        "State" + (lStateID - 1).ToString(), "tdPPSOrderStates", "PPSOrderID=" + oPPSOrder.lPPSOrderID.ToString(), 0,
                        Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                    if (lStateID - 2 > 0 && cStateQuantityCurrent <= 0)
                        cStateQuantityCurrent = DataMethods.gcGetDBValue(oclientinfo,
                            "State" + (lStateID - 2).ToString(), "tdPPSOrderStates", "PPSOrderID=" + oPPSOrder.lPPSOrderID.ToString(), 0,
                            Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                }
                else
                {
                    // Resetting State1 re-plans from State1 and sets the linked sales order's
                    // OrderState to 2.
                    cStateQuantityCurrent = DataMethods.gcGetDBValue(oclientinfo,
                        "State1", "tdPPSOrderStates", "PPSOrderID=" + oPPSOrder.lPPSOrderID.ToString(), 0,
                        Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                    // Status des Verkaufsauftrags zurücksetzen

                    Sales.Orders.SalesOrder oSalesOrder = new Sales.Orders.SalesOrder();
                    // The sales order is found through the order's SalesOrderPosID. No sales order
                    // is touched when no OrderID is found.
                    int lOrderID = DataMethods.glGetDBValue(oclientinfo, "OrderID", "tdSalesOrderPos",
                        "OrderPosID=" + oPPSOrder.oMember.get_lProp("SalesOrderPosID", 0).ToString(), 0,
                        Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                    if (lOrderID > 0)
                    {
                        oSalesOrder.gbLoad(oclientinfo, lOrderID, false);
                        oSalesOrder.oMember.set_Prop("OrderState", 2);
                        Sales.Orders.SalesOrderMethodsT.glSaveSalesOrder(oclientinfo, oSalesOrder, false);                        
                    }
                }

                // A positive column clears not-confirmed planning. A negative one rebuilds it from
                // the quantity of the state below plus the unconfirmed type-6 planning already
                // stored, and restores the delivery date on the object afterwards.
                if (rsStateAction.get_Item("ChangePlanningNotConfirmedOrder").lValue != 0)
                {
                    if (PPSOrderFunctions.glGetPPSProperty(oclientinfo, "UsePlanningNotConfirmed", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", "")) == (int)Sys.Tools.PublicEnums.TrueFalseValue.True) 
                    {
                        if (rsStateAction.get_Item("ChangePlanningNotConfirmedOrder").lValue > 0)
                        {
                            if (!PPSOrderProductPlannungFunctions.gbOrderClearProductPlanning(oclientinfo, oPPSOrder, false))
                                return false;
                        }
                        else if (rsStateAction.get_Item("ChangePlanningNotConfirmedOrder").lValue < 0)
                        {
                            DateTime dtDeliveryDate = oPPSOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0));
                            if (!PPSOrderProductPlannungFunctions.gbOrderSetState1DeliveryDate(oclientinfo, oPPSOrder))
                                return false;

                            decimal cPlanningQuantity = DataMethods.gcGetDBValue(oclientinfo, "SUM(Quantity)", "tdProductPlanning",
                                "PlanningType=6 AND MainPosID=" + oPPSOrder.lPPSOrderID.ToString() + " AND OrderPosID=0 AND IsConfirmed=0",
                                0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                            if(!PPSOrderProductPlannungFunctions.gbOrderChangeProductPlanning(oclientinfo, oPPSOrder, 
                                cStateQuantityCurrent + cPlanningQuantity, false))
                                return false;
                            oPPSOrder.oMember.set_Prop("DeliveryDate", dtDeliveryDate);
                        }
                    }
                }

                // A positive column deletes scheduling and clears product planning. A negative one
                // recreates scheduling for the quantity of the state below.
                if (rsStateAction.get_Item("ChangeProductPlanningOrder").lValue > 0)
                {
                    if (!PPSOrderScheduleFunctions.gbDeleteScheduling(oclientinfo, oPPSOrder))
                        return false;
                    if (!PPSOrderProductPlannungFunctions.gbOrderClearProductPlanning(oclientinfo, oPPSOrder, true))
                        return false;
                }
                else if (rsStateAction.get_Item("ChangeProductPlanningOrder").lValue < 0)
                {
                    if (!PPSOrderScheduleFunctions.gbCreatePPSOrderSchedulingEntries(oclientinfo, oPPSOrder.oMember.get_lProp("PPSOrderID",0), cStateQuantityCurrent))
                        return false;

                    // DateTime.MinValue is the default base date. A recalculated date is used only
                    // when State5 is reset by state type 5 for an order with PlanningType 1 whose
                    // NextEnddate lies before today.
                    DateTime dtRecalculateBaseDate = DateTime.MinValue;
                    if(lStateID == 5 && lStateTypeID == 5)
                    {
                        if (oPPSOrder.oMember.get_lProp("PlanningType",0) == 1)
                        {
                            if (oPPSOrder.oMember.get_dtProp("NextEnddate",new DateTime(0)) < DateTime.Today)
                            {
                                dtRecalculateBaseDate = DateTime.Now;
                                DateTime dtEndDate = DataMethods.gdtGetDBValue(oclientinfo, 
                                    "MAX(EndDate)", "tdPPSOrderWorkplans", "PPSOrderID=" + oPPSOrder.oMember.get_lProp("PPSOrderID",0).ToString(),
                                    new DateTime(0), Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                                if (dtEndDate > DateTime.MinValue)
                                {
                                    DateTime dtBeginDate = DataMethods.gdtGetDBValue(oclientinfo,
                                        "MIN(Startdate)", "tdPPSOrderWorkplans", "PPSOrderID=" + oPPSOrder.oMember.get_lProp("PPSOrderID",0).ToString(),
                                        new DateTime(0), Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                                    // The base date becomes now plus the span of the order's
                                    // workplans: a start on Monday at 08:00 and an end on
                                    // Wednesday at 08:00 add two days.
                                    dtRecalculateBaseDate = dtRecalculateBaseDate.Add(dtEndDate - dtBeginDate);
                                }
                            }
                        }
                    }
                    if (!PPSOrderScheduleFunctions.gbSetPPSOrderSchedulingValues(oclientinfo, 
                        oPPSOrder.oMember.get_lProp("PPSOrderID", 0), dtRecalculateBaseDate))
                        return false;
                    // A missing delivery date is filled from the temporary scheduling rows, then
                    // from today, in the same way as in mbSetStateAction.
                    if (oPPSOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0)) == Sys.Tools.DataTypeFunctions.dtNull)
                        oPPSOrder.oMember.set_Prop("DeliveryDate", DataMethods.gdtGetDBValue(oclientinfo, "max(EndDate)",
                            "tsTempPPSScheduling", "UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser)
                            + " And PPSOrderID=" + oPPSOrder.oMember.get_lProp("PPSOrderID", 0).ToString(),
                            DateTime.Today, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache));

                    if (oPPSOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0)) == Sys.Tools.DataTypeFunctions.dtNull)
                        oPPSOrder.oMember.set_Prop("DeliveryDate", DateTime.Today);

                    // The single stored type-6 planning quantity of the order is added to the
                    // quantity of the state below before product planning is changed.
                    decimal cPlanningQuantity = DataMethods.gcGetDBValue(oclientinfo, "Quantity", "tdProductPlanning",
                        "PlanningType=6 AND OrderPosID=0 AND MainPosID=" + oPPSOrder.lPPSOrderID.ToString(),
                        0, Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);
                    cStateQuantityCurrent += cPlanningQuantity;
                    if (!PPSOrderProductPlannungFunctions.gbOrderChangeProductPlanning(oclientinfo, oPPSOrder, 
                        cStateQuantityCurrent, true))
                        return false;
                }

                // A positive column removes every stock session position that references this
                // order, loading each one first and stopping at the first failed removal.
                if (rsStateAction.get_Item("ChangeStockOrder").lValue > 0)
                {
                    Recordset rsStockSessionPos = DataMethods.grsGetDBRecordset(oclientinfo, "PosID", "tdStockSessionPos",
                        "ReferenceEntity=" + DataTools.gsStr2Sql("PPSOrders")
                        + " AND ReferenceInfo=" + DataTools.gsStr2Sql(Sys.Tools.DataTypeFunctions.gsCStr(oPPSOrder.lPPSOrderID))
                        , "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                    while (!rsStockSessionPos.EOF)
                    {
                        Stock.StockMain.StockSessionPos oStockSessionPos = new Stock.StockMain.StockSessionPos();
                        oStockSessionPos.oProperties.set_Prop("PosID",rsStockSessionPos.get_Item("PosID").lValue);
                        oStockSessionPos.bLoad(oclientinfo);
                        if (!oStockSessionPos.bRemovePositionDirect(oclientinfo))
                            return false;
                        
                        rsStockSessionPos.MoveNext();
                    }

                }

                // The reset event carries the order object, the state and state type ids and the
                // action row, but no quantities.
                oRaiseArguments = new DynamicObject();
                oRaiseArguments.set_Prop("PPSOrderID", oPPSOrder);
                oRaiseArguments.set_Prop("StateID", lStateID);
                oRaiseArguments.set_Prop("StateTypeID", lStateTypeID);
                oRaiseArguments.set_Prop("rs", rsStateAction);
                strError = "";
                if (!SysEvents.gbRaiseAfterEventObject(oclientinfo, "PPS", "ResetOrderStateAction", "", oRaiseArguments, ref strError))
                {
                    oclientinfo.oErrors.bAdd(strError);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei Einfügen des Positionsstatus (State):") + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Checks preconditions before a state write. External production must have both a supplier
        /// and a product on the external position. When the state type sets State2 and
        /// not-confirmed planning is off, unconfirmed type-6 planning rows are deleted.
        /// </summary>
        private static bool mbCheckStateAction(ClientInfo oclientinfo, PPSOrder oPPSOrder, int lStateID, int lStateTypeID, decimal cQuantity, decimal cCurrentQuantity)
        {
            try
            {
                // An unchanged quantity skips both the check and the deletion.
                if (cQuantity == cCurrentQuantity)
                    return true;

                Recordset rsStateAction = DataMethods.grsGetDBRecordsetCache(oclientinfo,
                                                    "*",
                                                    "tdPPSStateActions",
                                                    "StateID=" + lStateID.ToString(), "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache);

                if (rsStateAction.get_Item("CreateExternal").lValue == (int)Sys.Tools.PublicEnums.TrueFalseValue.True)
                {
                    PPSOrderPos oPPSOrderPos = oPPSOrder.oGetExternal(oclientinfo);
                    if (oPPSOrderPos != null)
                    {
                        // A missing supplier or product stops the state change, with a message
                        // naming the position number and description.
                        if (oPPSOrderPos.oMember.get_lProp("ExternalSupplierID", 0) == 0
                            || oPPSOrderPos.oMember.get_lProp("ExternalProductID", 0) == 0)
                        {
                            string strError = Dictionary.gsTranslate(oclientinfo, "Es sind nicht alle Fremdfertigungsinformationen an der Baugruppe $1 hinterlegt");
                            strError = strError.Replace("$1", oPPSOrderPos.oMember.get_sProp("PosNumber", "") + " "
                                + oPPSOrderPos.oMember.get_sProp("DescriptionText", ""), true);
                            oclientinfo.oErrors.bAdd(strError);
                            return false;
                        }
                    }
                }
                // This test is on the state type, not on lStateID, so it runs for every flagged
                // state of a State2 type whose quantity changes.
                if (DataMethods.gbDBExists(oclientinfo,
                                            "*",
                                            "tdPPSStateTypes",
                                            "SetState2=1 AND PPSStateTypeID=" + lStateTypeID.ToString(),
                                            Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceCache))
                {
                    if (PPSOrderFunctions.glGetPPSProperty(oclientinfo, "UsePlanningNotConfirmed", 0, oPPSOrder.oMember.get_lProp("PPSOrderConfigID", 0)) == 0)
                        DataMethods2.glDBDelete(oclientinfo, "tdProductPlanning",
                            "PlanningType=6 AND MainPosID=" + oPPSOrder.lPPSOrderID.ToString() + " AND IsConfirmed=0");
                }
                return true;
            }
            catch (Exception ex)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei Einfügen des Positionsstatus (State):") + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns the lowest nonzero position state, measured in order units, or cStateQuantity
        /// when no position yields one. For example, positions with State2 20 on base 2 and 15 on
        /// base 3 give 10 and 5, so the result is 5.
        /// </summary>
        private static decimal mcGetMinStatePos(ClientInfo oClientInfo, PPSOrder oPPSOrder, int lState, decimal cStateQuantity)
        {
            decimal cStateQuantityCompare = 0;
            bool bValidState = false;

            foreach (PPSOrderPos oOrderPos in oPPSOrder.oPositions)
            {
                decimal cCurrentStateQuantity;
                // Positions with a zero BaseComponentQuantity are skipped, which also keeps the
                // division below from dividing by zero.
                if (oOrderPos.oMember.get_cProp("BaseComponentQuantity", 0) != 0)
                {
                    cCurrentStateQuantity = 0;
                    // Fixed-quantity positions count as 0 and so never set the minimum.
                    if (!oOrderPos.oMember.get_bProp("IsQuantityFixed", false))
                    {
                        cCurrentStateQuantity = oOrderPos.oStates.get_cProp("State" + lState.ToString(), 0)
                        / oOrderPos.oMember.get_cProp("BaseComponentQuantity", 0);
                    }
                    if (cCurrentStateQuantity != 0)
                    {
                        // A value of 0 serves as "nothing found yet", so the first nonzero ratio
                        // is always taken.
                        if (cStateQuantityCompare > cCurrentStateQuantity || cStateQuantityCompare == 0)
                            cStateQuantityCompare = cCurrentStateQuantity;
                        bValidState = true;
                    }
                }
                
            }
            // If no position gave a usable ratio, the caller's target is returned, which leaves
            // the order state equal to it.
            if (!bValidState)
                cStateQuantityCompare = cStateQuantity;
            return cStateQuantityCompare;
        }

    }
}
