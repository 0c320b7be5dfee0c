/*
 * Moves production order positions through five cumulative quantity states, State1 to State5, plus
 * a print state. Each change is written to tdPPSOrderPosStates and to a per-session journal in
 * tdPPSJournalOrderPosStates. The public entry points resolve the positions, open a transaction
 * where needed, and pass them to gbSetOrderPosState, mbReducePosState or gbReSetState. Each of
 * these recurses into child positions before it handles the parent. Every quantity write goes
 * through mbSetStateQuantity, followed by mbSetStateAction, mbReduceStateAction or
 * mbReSetStateAction, which apply the side effects configured per state in tdPPSStateActions.
 * Failures add translated text to oclientinfo.oErrors and return false.
 */
using System;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Base;
using Main = dorrador.Sys.Main;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
	/// <summary>
	/// Holds only static methods and no fields. The only state shared between calls is the session
	/// cache entry holding the current journal of each order, and the AutoStockIn flag that is set
	/// for the length of one sub order call.
	/// </summary>
	public class PPSOrderPosStateFunctions
	{

		/// <summary>
		/// Setzt direkt den vorgegebene Status der Positionen.
		/// </summary>
		/// <param name="oclientinfo"></param>
		/// <param name="oPPSOrderPositions"></param>
		/// <param name="lStateTypeID"></param>
		/// <param name="cStateQuantityChange"></param>
		/// <param name="bIsQuantitySum"></param>
		/// <param name="bUntilMailPosState"></param>
		/// <returns></returns>
		public static bool gbSetOrderPosStateDirect(ClientInfo oclientinfo, PPSOrderPositions oPPSOrderPositions, int lStateTypeID, decimal cStateQuantityChange, bool bIsQuantitySum, bool bUntilMailPosState, int lPPSOrderID)
		{
			// Passes false for bOnlyProducts, so mbSetOrderPosStateDirect writes states for
			// positions of every component type, then sets order state 4 and clears the confirm
			// entries of lPPSOrderID.
			return mbSetOrderPosStateDirect(oclientinfo, oPPSOrderPositions, lStateTypeID, cStateQuantityChange, bIsQuantitySum, bUntilMailPosState, lPPSOrderID, false);
		}

		/// <summary>
		/// Overload for one position or a whole order. An lPPSOrderPosID of 0 selects all top-level
		/// positions of lPPSOrderID; any other value selects only that position and turns cQuantity
		/// into a per-base-unit amount before applying state type 4 as a sum.
		/// </summary>
		public static bool gbSetOrderPosStateDirect(ClientInfo oclientinfo, int lPPSOrderPosID, int lStateTypeID , decimal cQuantity , int lPPSOrderID )
		{
			PPSOrderPositions oPPSOrderPositions = new PPSOrderPositions();
			try
			{
				if (lPPSOrderPosID == 0)
				{
					PPSOrder oPPSOrder = new PPSOrder();
					// The positions of the loaded order replace the empty collection created
					// above, so every one of them receives the state.
					oPPSOrder.bLoad(oclientinfo,lPPSOrderID, false, true);
					oPPSOrderPositions = oPPSOrder.oPositions;
				}
				else
				{
					PPSOrderPos oPPSOrderPos = new PPSOrderPos();
					if (!oPPSOrderPos.bLoad(oclientinfo, lPPSOrderPosID, true)) 
					{
						oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "Fehler beim Laden des Auftragsposition (Positionsstatus (Direkt) setzen)"));
						return false;
					}
					// The position's own PPSOrderID replaces the passed lPPSOrderID, so the
					// order-level calls further on target the order this position belongs to.
					lPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0);
					oPPSOrderPositions.bAdd(oPPSOrderPos);
					// BaseComponentQuantity is the divisor in the step below; a zero value would
					// make the decimal division throw, so the position is rejected here with an
					// error first.
					if (oPPSOrderPos.oMember.get_cProp("BaseComponentQuantity", 0m) == 0) 
					{
						oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "Fehlerhafte Auftragsposition (Positionsstatus (Direkt) setzen)"));
						return false;
					}

					// Converts the quantity into units of the parent. For example, 20 with
					// BaseComponentQuantity 4 gives 5. gbSetOrderPosState multiplies the value by
					// the same factor again for non-fixed positions, so the State4 actually
					// written is 20.
					cQuantity /= oPPSOrderPos.oMember.get_cProp("BaseComponentQuantity", 0m);
					if (lPPSOrderID == 0) lPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSOrderID",0);
					// Caps the per-unit amount at the position's current State3. For example, 5
					// with State3 3 becomes 3. The comparison uses the already divided quantity.
					if (cQuantity > oPPSOrderPos.oStates.get_cProp("State3", 0m)) cQuantity = oPPSOrderPos.oStates.get_cProp("State3", 0m);
				}
				// State type 4 with bIsQuantitySum true makes the quantity a target total rather
				// than an increment, and false for bUntilMailPosState lets states 4 and 5 be
				// considered.
				if (!mbSetOrderPosStateDirect(oclientinfo, oPPSOrderPositions, 4, cQuantity, true, false, lPPSOrderID, false))
				{
					oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "Fehler beim Setzen des Angearbeitet Status(Positionsstatus (Direkt) setzen)"));
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				// Any exception becomes an error entry carrying the exception message, with a
				// false result. This method opens no transaction, so nothing is rolled back at
				// this level.
				oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei Setzen des Positionsstatus (Direkt):")+e.Message);
				return false;
			}
		}


		/// <summary>
		/// Setzt direkt den vorgegebene Status der Positionen.
		/// </summary>
		/// <param name="oclientinfo"></param>
		/// <param name="oPPSOrderPositions"></param>
		/// <param name="lStateTypeID"></param>
		/// <param name="cStateQuantityChange"></param>
		/// <param name="bIsQuantitySum"></param>
		/// <param name="bUntilMailPosState"></param>
		/// <returns></returns>
		public static bool gbSetOrderPosProductStateDirect(ClientInfo oclientinfo, PPSOrderPositions oPPSOrderPositions, int lStateTypeID, decimal cStateQuantityChange, bool bIsQuantitySum, bool bUntilMailPosState, int lPPSOrderID)
		{
			// Passes true for bOnlyProducts, so only product positions get their state fields
			// written. Child recursion, the consistency checks and the after-event still run for
			// all positions.
			return mbSetOrderPosStateDirect(oclientinfo, oPPSOrderPositions, lStateTypeID, cStateQuantityChange, bIsQuantitySum, bUntilMailPosState, lPPSOrderID, true);
		}

		/// <summary>
		/// Statusmenge reduzieren
		/// </summary>
		/// <param name="oclientInfo"></param>
		/// <param name="lPPSOrderID"></param>
		/// <param name="lReduceState"></param>
		/// <returns></returns>
		public static bool gbReducePosState(ClientInfo oclientInfo, int lPPSOrderID , int lPPSOrderPosID, int lReduceState)
		{
			PPSOrderPositions oPPSOrderPositions = new PPSOrderPositions();
			try
			{
				// Every failure path below, including the catch, rolls this transaction back; only
				// the fully successful path commits it.
				oclientInfo.oDataConn.gbBeginTrans(oclientInfo);
				if (lPPSOrderPosID == 0)
				{
					PPSOrder oPPSOrder = new PPSOrder();
					// With lPPSOrderPosID 0, the top-level positions of the whole order are
					// reduced.
					oPPSOrder.bLoad(oclientInfo,lPPSOrderID, false, true);
					oPPSOrderPositions = oPPSOrder.oPositions;
				}
				else
				{
					PPSOrderPos oPPSOrderPos = new PPSOrderPos();
					if (!oPPSOrderPos.bLoad(oclientInfo, lPPSOrderPosID, true)) 
					{
						oclientInfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientInfo, "Fehler beim Laden des Auftragsposition (Positionsstatus reduzieren)"));
						oclientInfo.oDataConn.gbRollbackTrans(oclientInfo);
						return false;
					}
					// The position's PPSOrderID replaces the passed order ID, so the order loaded
					// below is the position's own.
					lPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0);
					oPPSOrderPositions.bAdd(oPPSOrderPos);
					// A zero BaseComponentQuantity rejects the position here as it does in
					// gbSetOrderPosStateDirect, although this method never divides by it.
					if (oPPSOrderPos.oMember.get_cProp("BaseComponentQuantity", 0m) == 0) 
					{
						oclientInfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientInfo, "Fehlerhafte Auftragsposition (Positionsstatus reduzieren)"));
						oclientInfo.oDataConn.gbRollbackTrans(oclientInfo);
						return false;
					}
					if (lPPSOrderID == 0) lPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSOrderID",0);
					PPSOrder oPPSOrder = new PPSOrder();
					// The order is loaded here only to confirm that it exists; a failed load rolls
					// back and returns false without adding a message at this point.
					if (!oPPSOrder.bLoad(oclientInfo, lPPSOrderID, false, true))
					{
						oclientInfo.oDataConn.gbRollbackTrans(oclientInfo);
						return false;
					}
				}

                // The order is loaded again into oPPSOrderX, and that instance is the one handed
                // to the reduction actions.
                PPSOrder oPPSOrderX = new PPSOrder();
                if(oPPSOrderX.bLoad(oclientInfo, lPPSOrderID, false, true) == false)
                {
                    oclientInfo.oDataConn.gbRollbackTrans(oclientInfo);
                    return false;
                }
                // LockMode 1 is saved inside the transaction before any state is reduced, so a
                // failed save, or any later failure, rolls it back together with the state
                // changes.
                oPPSOrderX.oMember.set_Prop("LockMode", 1);
                if (oPPSOrderX.bSave(oclientInfo) == false)
                {
                    oclientInfo.oDataConn.gbRollbackTrans(oclientInfo);
                    return false;
                }


				// lReduceState is the lowest level that gets pulled down; mbReducePosState
				// processes levels 4, 3 and 2 in that order and skips those below lReduceState.
				if (!mbReducePosState(oclientInfo, oPPSOrderPositions, oPPSOrderX, lReduceState))
				{
					oclientInfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientInfo, "Fehler beim reduzieren der Statusmenge(Positionsstatus reduzieren)"));
					oclientInfo.oDataConn.gbRollbackTrans(oclientInfo);
					return false;
				}
				oclientInfo.oDataConn.gbCommitTrans(oclientInfo);
				return true;
			}
			catch (Exception e)
			{
				// Rolls back after logging the exception text, the same as every other failure
				// path in this method.
				oclientInfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientInfo, "unbekannter Fehler bei reduzieren des Positionsstatus:")+e.Message);
				oclientInfo.oDataConn.gbRollbackTrans(oclientInfo);
				return false;
			}
		}

		/// <summary>
		/// Shared body of both gbSetOrderPosStateDirect paths and gbSetOrderPosProductStateDirect.
		/// It loads the order, applies the position state, recalculates order state 4 and then
		/// clears confirmation entries, stopping at the first step that fails.
		/// </summary>
		private static bool mbSetOrderPosStateDirect(ClientInfo oclientinfo, PPSOrderPositions oPPSOrderPositions, int lStateTypeID, decimal cStateQuantityChange, bool bIsQuantitySum, bool bUntilMailPosState, int lPPSOrderID, bool bOnlyProducts)
		{
			PPSOrder oPPSOrder = new PPSOrder();
			try
			{
				PPSEnums.wfEnumPPSOrderPosTypes wfOnlyComponentPosType ;
				// A filter value of 0 makes gbSetOrderPosState write states for every position
				// type; the product value restricts writes to product positions.
				if (bOnlyProducts) wfOnlyComponentPosType = PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct; else wfOnlyComponentPosType = 0;
				// The order is loaded so gbSetOrderPosState can read its PPSOrderConfigID and
				// ComponentID and pass it on to the state actions.
				if (!oPPSOrder.bLoad(oclientinfo,lPPSOrderID, true, true))
				{
					oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "Fehler beim Laden des Auftrags (Positionsstatus (Direkt) setzen)"));
					return false;
				}
				// A failure here returns false and adds no message of its own at this level.
				if (!gbSetOrderPosState(oclientinfo, oPPSOrder , oPPSOrderPositions, lStateTypeID , cStateQuantityChange , bIsQuantitySum , bUntilMailPosState, wfOnlyComponentPosType)) return false;

				// The order-level state 4 call runs only after every position write has succeeded.
				if (!PPSOrderStateFunctions.gbSetOrderState4(oclientinfo, lPPSOrderID)) 
				{
					oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "Fehler beim Setzen des Angearbeitet Status(Positionsstatus (Direkt) setzen)"));
					return false;
				}
				// Confirmation entries for the order are cleared last. This method opens no
				// transaction, so a failure here does not undo the position writes, which
				// gbSetOrderPosState has already committed.
				if (!PPSOrderConfirmFunctions.gbClearPPSOrderConfirmEntries(oclientinfo, lPPSOrderID, true)) return false;
				return true;
			}
			catch (Exception e)
			{
				oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei Setzen des Positionsstatus (Direkt):")+e.Message);
				return false;
			}
		}

		/// <summary>
		/// Recursive reduction. For each position it first reduces the children, then lowers
		/// State4, State3 and State2 in that order, each to the current value of the next higher
		/// state when it is larger. Because the levels run from high to low, each one compares
		/// against the value just lowered above it. Example with lReduceState 3, State3 10, State4
		/// 8, State5 5: State4 goes from 8 to 5, then State3 goes from 10 to 5. Writes pass
		/// bIgnoreQuantityCheck true, and only mbReduceStateAction runs.
		/// </summary>
		private static bool mbReducePosState(ClientInfo oclientinfo, PPSOrderPositions oPPSOrderPositions, PPSOrder oPPSOrder, int lReduceState)
		{
			try
			{
				decimal cStateQuantityChange;
				foreach (PPSOrderPos oPPSOrderPos in oPPSOrderPositions)
				{
					// Children are reduced before their parent, so a failure in any descendant
					// stops the walk before the parent is touched.
					if (!mbReducePosState(oclientinfo, oPPSOrderPos.oPositions, oPPSOrder, lReduceState)) return false;
					// Level 4 runs for lReduceState up to 4. A value above 4 skips all three
					// levels and leaves the position unchanged apart from its children.
					if (lReduceState <= 4)
					{
						if (oPPSOrderPos.oStates.get_cProp("State4", 0M) > oPPSOrderPos.oStates.get_cProp("State5", 0M))
						{
							cStateQuantityChange = oPPSOrderPos.oStates.get_cProp("State4", 0M) - oPPSOrderPos.oStates.get_cProp("State5", 0M);
							decimal cNewQuantity = oPPSOrderPos.oStates.get_cProp("State5", 0M);
							decimal cCurrentQuantity = oPPSOrderPos.oStates.get_cProp("State4", 0M);
							if (cStateQuantityChange > 0)
							{
								// The table row and journal are written first, then the in-memory
								// State4 is updated so the level 3 comparison below reads the
								// lowered value.
								if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State4", cNewQuantity , cCurrentQuantity , true)) return false;
								oPPSOrderPos.oStates.set_Prop("State4", cNewQuantity);
								// mbReduceStateAction receives the new and the old quantity and
								// derives the removed amount as old minus new.
								if (!mbReduceStateAction(oclientinfo, oPPSOrder, oPPSOrderPos , 4, cNewQuantity, cCurrentQuantity)) return false;
							}
						}
					}
					if (lReduceState <= 3)
					{
						if (oPPSOrderPos.oStates.get_cProp("State3", 0M) > oPPSOrderPos.oStates.get_cProp("State4", 0M))
						{
							cStateQuantityChange = oPPSOrderPos.oStates.get_cProp("State3", 0M) - oPPSOrderPos.oStates.get_cProp("State4", 0M);
							decimal cNewQuantity = oPPSOrderPos.oStates.get_cProp("State4", 0M);
							decimal cCurrentQuantity = oPPSOrderPos.oStates.get_cProp("State3", 0M);
							if (cStateQuantityChange > 0)
							{
								if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State3", cNewQuantity , cCurrentQuantity , true)) return false;
								oPPSOrderPos.oStates.set_Prop("State3", cNewQuantity);
								if (!mbReduceStateAction(oclientinfo, oPPSOrder, oPPSOrderPos , 3, cNewQuantity, cCurrentQuantity)) return false;
							}
						}
					}
					// Level 2 is pulled down to State3, which the level 3 step may just have
					// lowered.
					if (lReduceState <= 2)
					{
						if (oPPSOrderPos.oStates.get_cProp("State2", 0M) > oPPSOrderPos.oStates.get_cProp("State3", 0M))
						{
							cStateQuantityChange = oPPSOrderPos.oStates.get_cProp("State2", 0M) - oPPSOrderPos.oStates.get_cProp("State3", 0M);
							decimal cNewQuantity = oPPSOrderPos.oStates.get_cProp("State3", 0M);
							decimal cCurrentQuantity = oPPSOrderPos.oStates.get_cProp("State2", 0M);
							if (cStateQuantityChange > 0)
							{
								if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State2", cNewQuantity , cCurrentQuantity , true)) return false;
								oPPSOrderPos.oStates.set_Prop("State2", cNewQuantity);
								if (!mbReduceStateAction(oclientinfo, oPPSOrder, oPPSOrderPos, 2, cNewQuantity, cCurrentQuantity)) return false;
							}
						}
					}
				}
				return true;
			}
			catch (Exception e)
			{
				// Only logs the error. gbReducePosState owns the transaction and rolls it back
				// when this returns false.
				oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei reduzieren des Positionsstatus:")+e.Message);
				return false;
			}
		}

		/// <summary>
		/// Setzt den vorgegebene Status der Positionen.
		/// </summary>
		/// <param name="oclientinfo"></param>
		/// <param name="oPPSOrderPositions"></param>
		/// <param name="lStateTypeID"></param>
		/// <param name="cStateQuantityChange"></param>
		/// <param name="bIsQuantitySum"></param>
		/// <param name="bUntilMailPosState"></param>
		/// <returns></returns>
		public static bool gbSetOrderPosState(ClientInfo oclientinfo, PPSOrder oPPSOrder, PPSOrderPositions oPPSOrderPositions, int lStateTypeID, decimal cStateQuantityChange, bool bIsQuantitySum, bool bUntilMailPosState)
		{
			// Overload without a type filter: it passes 0, so the state fields of every position
			// type are written.
			return gbSetOrderPosState(oclientinfo, oPPSOrder, oPPSOrderPositions, lStateTypeID, cStateQuantityChange, bIsQuantitySum, bUntilMailPosState, 0);
		}

		public static bool gbSetOrderPosState(ClientInfo oclientinfo, PPSOrder oPPSOrder, PPSOrderPositions oPPSOrderPositions, int lStateTypeID, decimal cStateQuantityChange, bool bIsQuantitySum, bool bUntilMailPosState, PPSEnums.wfEnumPPSOrderPosTypes lOnlyComponentPosType)
		{
			// Passes false for bReduceQuantity, so quantities can only rise. In sum mode, a lower
			// target leaves the state unchanged.
			return gbSetOrderPosState(oclientinfo, oPPSOrder, oPPSOrderPositions, lStateTypeID, cStateQuantityChange, bIsQuantitySum, bUntilMailPosState, lOnlyComponentPosType, false);
		}

		/// <summary>
		/// Setzt den vorgegebene Status der Positionen.
		/// </summary>
		/// <param name="oclientinfo"></param>
		/// <param name="oPPSOrderPositions"></param>
		/// <param name="lStateTypeID"></param>
		/// <param name="cStateQuantityChange"></param>
		/// <param name="bIsQuantitySum"></param>
		/// <param name="bUntilMailPosState"></param>
		/// <returns></returns>
		public static bool gbSetOrderPosState(ClientInfo oclientinfo, PPSOrder oPPSOrder, PPSOrderPositions oPPSOrderPositions, int lStateTypeID, decimal cStateQuantityChange, bool bIsQuantitySum, bool bUntilMailPosState, PPSEnums.wfEnumPPSOrderPosTypes lOnlyComponentPosType, bool bReduceQuantity)
		{
			// Core state setter. For each position it scales the requested change to that
			// position, finds the state fields flagged in the state type row, and raises them (or
			// lowers them when bReduceQuantity is set). It also moves linked sub orders along,
			// runs the per-state actions, checks that the five states still form a descending
			// chain, and raises the SetOrderPosState after-event. Children are processed
			// recursively before the parent's own fields. It opens its own transaction, and every
			// failure rolls it back and returns false.
			Recordset rsState;
			decimal cCurrentQuantity = 0;
			decimal cNewQuantity = 0;
			decimal cTempStateQuantityChange;
			string sDetails = "";
			try
			{
                // A zero change returns true before any transaction is opened, so no position is
                // loaded, checked or reported to the after-event.
                if (cStateQuantityChange == 0) return true;
				oclientinfo.oDataConn.gbBeginTrans(oclientinfo);
				// The unscaled request is kept because cStateQuantityChange is overwritten for
				// each position below, while the children must receive the original value.
				cTempStateQuantityChange = cStateQuantityChange;
				// The SetState1 to SetState5 columns of this state type row decide which state
				// fields this call writes. An unknown type ID rolls back with an error.
				rsState = DataMethods.grsGetDBRecordsetCache(oclientinfo, "*", "tdPPSStateTypes", "PPSStateTypeID="+lStateTypeID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (rsState.EOF)
				{
					oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "StatusTyp existiert nicht:")+lStateTypeID.ToString());
					oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
					return false;
				}
				foreach(PPSOrderPos oPPSOrderPos in oPPSOrderPositions)
				{
					// States are reloaded for each position so the comparisons below start from
					// the stored quantities.
					if (!oPPSOrderPos.bLoadStates(oclientinfo))
					{
						oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
						return false;
					}
					// A position whose State1 is zero is left untouched unless the state type is
					// 1. No scaling, child recursion, checks or event happen for it.
					if (lStateTypeID != 1 && oPPSOrderPos.oStates.get_cProp("State1", 0M) == 0)
					{
					}
					else
					{
						// Fixed-quantity positions get the request capped at
						// BaseComponentQuantity: 5 with base 2 gives 2, and 1 with base 2 stays 1.
						// All other positions get it multiplied, so 5 with base 2 gives 10.
						if (oPPSOrderPos.oMember.get_bProp("IsQuantityFixed", false))
						{
							if (cTempStateQuantityChange > (oPPSOrderPos.oMember.get_cProp("BaseComponentQuantity", 0M) ) ) 
							{
								cStateQuantityChange = oPPSOrderPos.oMember.get_cProp("BaseComponentQuantity", 0M);
							} 
							else
							{
								cStateQuantityChange = cTempStateQuantityChange;
							}
						} 
						else
						{
							cStateQuantityChange  = cTempStateQuantityChange  * oPPSOrderPos.oMember.get_cProp("BaseComponentQuantity", 0M);
						}

                        // The RoundPosStateQuantity property, with default "0", is cached per
                        // PPSOrderConfigID on first use, so later positions and calls read it from
                        // the cache.
                        if(PPSOrderFunctions.gbCheckPPSProperty(oclientinfo, "RoundPosStateQuantity", oPPSOrder.oMember.get_lProp("PPSOrderConfigID",0)) == false)
                        {
                            PPSOrderFunctions.gbCachePPSProperty(oclientinfo, "RoundPosStateQuantity", PPSOrderFunctions.gsGetPPSProperty(oclientinfo, "RoundPosStateQuantity", "0", oPPSOrder.oMember.get_lProp("PPSOrderConfigID",0)), oPPSOrder.oMember.get_lProp("PPSOrderConfigID",0));
                        }

						// A nonzero property rounds the scaled change commercially to the
						// position's BaseDecimals; 0 leaves it unrounded.
						if (PPSOrderFunctions.glGetPPSProperty(oclientinfo, "RoundPosStateQuantity", 0, oPPSOrder.oMember.get_lProp("PPSOrderConfigID",0)) != 0) cStateQuantityChange = DataTypeFunctions.gcRound(cStateQuantityChange, oPPSOrderPos.oMember.get_lProp("BaseDecimals",0), DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial);
						// cNewQuantity starts from the current value of the highest flagged state,
						// because each later line overrides the earlier ones. With SetState2 and
						// SetState3 set, it starts from State3. When bUntilMailPosState is true,
						// states 4 and 5 are not considered.
						if (rsState["SetState1"].lValue != 0) cNewQuantity = oPPSOrderPos.oStates.get_cProp("State1", 0M);
						if (rsState["SetState2"].lValue != 0) cNewQuantity = oPPSOrderPos.oStates.get_cProp("State2", 0M);
						if (rsState["SetState3"].lValue != 0) cNewQuantity = oPPSOrderPos.oStates.get_cProp("State3", 0M);
						if (!bUntilMailPosState)
						{
							if (rsState["SetState4"].lValue != 0) cNewQuantity = oPPSOrderPos.oStates.get_cProp("State4", 0M);
							if (rsState["SetState5"].lValue != 0) cNewQuantity = oPPSOrderPos.oStates.get_cProp("State5", 0M);
						}
						// Sum mode treats the change as a target total. A larger target replaces
						// the start value; a smaller or equal one is taken only when reducing.
						// Example with start 6: target 10 gives 10, while target 4 gives 6, or 4
						// with bReduceQuantity.
						if (bIsQuantitySum)
						{
							if((cStateQuantityChange - cNewQuantity) <= 0)
							{
								if ( bReduceQuantity ) cNewQuantity = cStateQuantityChange;
							} 
							else cNewQuantity = cStateQuantityChange;
						} 
						else 
						{
							// Delta mode adds the change, or subtracts it when reducing: start 6
							// with change 4 gives 10, or 2.
							if (bReduceQuantity) cNewQuantity -= cStateQuantityChange;
							else cNewQuantity += cStateQuantityChange;
						}
						// Children receive the unscaled cTempStateQuantityChange and scale it by
						// their own BaseComponentQuantity. A failing child rolls back the whole
						// call.
						if (oPPSOrderPos.oPositions.lCount() > 0)
						{
							if (!gbSetOrderPosState(oclientinfo, oPPSOrder, oPPSOrderPos.oPositions, lStateTypeID, cTempStateQuantityChange, bIsQuantitySum, bUntilMailPosState, lOnlyComponentPosType, bReduceQuantity))
							{
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
						}
						// The type filter only limits which positions get state fields written.
						// The checks and the after-event further down still run for every position
						// that passed the State1 test.
						if (lOnlyComponentPosType == 0 || oPPSOrderPos.lComponentPosTypeID == lOnlyComponentPosType)
						{
							// Each state block writes only when the value moves in the allowed
							// direction: upward always, downward only with bReduceQuantity. An
							// equal value writes nothing.
							if (rsState["SetState1"].lValue != 0)
							{
								cCurrentQuantity = oPPSOrderPos.oStates.get_cProp("State1", 0M);
								if (cNewQuantity > cCurrentQuantity)
								{
									// With KeepTogether -1 and a linked sub order, the sub order's
									// state 1 is set first, to cNewQuantity times the sub order's
									// scrap factor. For example, factor 1.1 with 10 gives 11.
									if (oPPSOrderPos.oMember.get_lProp("KeepTogether",0) == -1)
									{
										int lSubPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0);
										if (lSubPPSOrderID != 0)
										{
											decimal cScrapFactor = PPSOrderFunctions.gcGetOrderScrapFactor(oclientinfo, lSubPPSOrderID);
											if (!PPSOrderStateFunctions.gbSetOrderState(oclientinfo, lSubPPSOrderID, 1, (cScrapFactor * cNewQuantity), true))
											{
												oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
												return false;
											}
										}
									}
									// The stored row and journal are written before the in-memory
									// value. The action runs last with the new and old quantities
									// so it can work with their difference.
									if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State1", cNewQuantity , cCurrentQuantity ))
									{
										oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
										return false;
									}
									oPPSOrderPos.oStates.set_Prop("State1", cNewQuantity);
									if (!mbSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos , 1, lStateTypeID, cNewQuantity, cCurrentQuantity ))
									{
										oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
										return false;
									}
								}
                                else if (bReduceQuantity && cNewQuantity < cCurrentQuantity)
                                {
                                    // Reduction mirrors the raising path: the sub order gets the
                                    // lowered scaled quantity, then the row, the in-memory value
                                    // and the action are updated.
                                    if (oPPSOrderPos.oMember.get_lProp("KeepTogether", 0) == -1)
                                    {
                                        int lSubPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0);
                                        if (lSubPPSOrderID != 0)
                                        {
                                            decimal cScrapFactor = PPSOrderFunctions.gcGetOrderScrapFactor(oclientinfo, lSubPPSOrderID);
                                            if (!PPSOrderStateFunctions.gbSetOrderState(oclientinfo, lSubPPSOrderID, 1, (cScrapFactor * cNewQuantity), true))
                                            {
                                                oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                                return false;
                                            }
                                        }
                                    }
                                    if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State1", cNewQuantity, cCurrentQuantity))
                                    {
                                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                        return false;
                                    }
                                    oPPSOrderPos.oStates.set_Prop("State1", cNewQuantity);
                                    if (!mbSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos, 1, lStateTypeID, cNewQuantity, cCurrentQuantity))
                                    {
                                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                        return false;
                                    }
                                }
							}
							if (rsState["SetState2"].lValue != 0)
							{
								cCurrentQuantity = oPPSOrderPos.oStates.get_cProp("State2", 0M);
								//Wenn Mengen erhöht werden sollen
								if (cNewQuantity > cCurrentQuantity)
								{
									//Wenn unter- / übergeordnete Aufträge zusammen geplant werden sollen
									if (oPPSOrderPos.oMember.get_lProp("KeepTogether",0) == -1 || oPPSOrderPos.oMember.get_lProp("KeepTogetherState2",0) == -1)
									{
										int lSubPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0);
										string sFilter;

										sFilter = "PPSOrderID=@PPSOrderID";
										QueryParams oSubOrderJournalPosStateParams = new QueryParams();
										oSubOrderJournalPosStateParams.AddParam("PPSOrderID", lSubPPSOrderID);
										// Before raising, the sub order's IsClosed flag is read. A
										// closed sub order, or a sub order ID of 0, is not moved,
										// but the position itself is still raised.
										bool bIsClosed = DataMethods.gbGetDBValuePQ(oclientinfo ,"IsClosed", "tdPPSOrders", sFilter, oSubOrderJournalPosStateParams , false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
										if (lSubPPSOrderID != 0 && bIsClosed == false)
										{
											decimal cScrapFactor = PPSOrderFunctions.gcGetOrderScrapFactor(oclientinfo, lSubPPSOrderID);
											if (!PPSOrderStateFunctions.gbSetOrderState(oclientinfo, lSubPPSOrderID, 2, (cScrapFactor * cNewQuantity), true))
											{
												oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
												return false;
											}
										}
									}
									if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State2", cNewQuantity , cCurrentQuantity ))
									{
										oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
										return false;
									}
									oPPSOrderPos.oStates.set_Prop("State2", cNewQuantity);
									if (!mbSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos , 2, lStateTypeID, cNewQuantity, cCurrentQuantity ))
									{
										oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
										return false;
									}
								} 
								//Wenn Mengen zurückgesetzt werden sollen
								else if (bReduceQuantity && cNewQuantity < cCurrentQuantity)
								{
									//Wenn unter- / übergeordnete Aufträge zusammen geplant werden sollen
									if (oPPSOrderPos.oMember.get_lProp("KeepTogether",0) == -1 || oPPSOrderPos.oMember.get_lProp("KeepTogetherState2",0) == -1)
									{
										int lSubPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0);
										// On reduction the IsClosed flag is not read, so the sub
										// order is lowered without that test.
										if (lSubPPSOrderID != 0)
										{
											decimal cScrapFactor = PPSOrderFunctions.gcGetOrderScrapFactor(oclientinfo, lSubPPSOrderID);
											if (!PPSOrderStateFunctions.gbSetOrderState(oclientinfo, lSubPPSOrderID, 2, (cScrapFactor * cNewQuantity), true))
											{
												oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
												return false;
											}
										}
									}
									if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State2", cNewQuantity , cCurrentQuantity ))
									{
										oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
										return false;
									}
									oPPSOrderPos.oStates.set_Prop("State2", cNewQuantity);
									if (!mbSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos , 2, lStateTypeID, cNewQuantity, cCurrentQuantity ))
									{
										oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
										return false;
									}
                                }
							}
							if (rsState["SetState3"].lValue != 0)
							{
								cCurrentQuantity = oPPSOrderPos.oStates.get_cProp("State3", 0M);
								if (cNewQuantity > cCurrentQuantity)
								{
									// State3 follows the same rules as State2, with
									// KeepTogetherState3 as its per-state flag.
									if (oPPSOrderPos.oMember.get_lProp("KeepTogether",0) == -1 || oPPSOrderPos.oMember.get_lProp("KeepTogetherState3",0) == -1)
									{
										int lSubPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0);
										string sFilter;

                                        sFilter = "PPSOrderID=@PPSOrderID";
										QueryParams oSubOrderJournalPosStateParams = new QueryParams();
										oSubOrderJournalPosStateParams.AddParam("PPSOrderID", lSubPPSOrderID);
										bool bIsClosed = DataMethods.gbGetDBValuePQ(oclientinfo ,"IsClosed", "tdPPSOrders", sFilter, oSubOrderJournalPosStateParams , false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
										if (lSubPPSOrderID != 0 && bIsClosed == false)
										{
											decimal cScrapFactor = PPSOrderFunctions.gcGetOrderScrapFactor(oclientinfo, lSubPPSOrderID);
											if (!PPSOrderStateFunctions.gbSetOrderState(oclientinfo, lSubPPSOrderID, 3, (cScrapFactor * cNewQuantity), true ))
											{
												oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
												return false;
											}
										}
									}
									if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State3", cNewQuantity , cCurrentQuantity ))
									{
										oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
										return false;
									}
									oPPSOrderPos.oStates.set_Prop("State3", cNewQuantity);
									if (!mbSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos , 3, lStateTypeID, cNewQuantity, cCurrentQuantity))
									{
										oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
										return false;
									}
								} 
								else if (bReduceQuantity && cNewQuantity < cCurrentQuantity)
								{
									if (oPPSOrderPos.oMember.get_lProp("KeepTogether",0) == -1 || oPPSOrderPos.oMember.get_lProp("KeepTogetherState3",0) == -1)
									{
										int lSubPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0);
										if (lSubPPSOrderID != 0)
										{
											decimal cScrapFactor = PPSOrderFunctions.gcGetOrderScrapFactor(oclientinfo, lSubPPSOrderID);
											if (!PPSOrderStateFunctions.gbSetOrderState(oclientinfo, lSubPPSOrderID, 3, (cScrapFactor * cNewQuantity), true))
											{
												oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
												return false;
											}
										}
									}
									// Lowering State3 writes the row and the in-memory value but
									// runs no state action.
									if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State3", cNewQuantity , cCurrentQuantity ))
									{
										oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
										return false;
									}
									oPPSOrderPos.oStates.set_Prop("State3", cNewQuantity);
								}
							}
							if (!bUntilMailPosState)
							{
								//bei beiden Status wird das Setzen des Auftragsstatus an dieser Stelle aufgeschoben. Hintergrund ist, das vorher der Lagereingangsstatus gesetzt werden muss
								//damit dieser Auftrag bereits in den Iterationen davor als zurückgemeldet gesehen wird.
								if (rsState["SetState4"].bValue && rsState["SetState5"].bValue)
								{
									// This block handles a state type that sets both 4 and 5,
									// using one cNewQuantity for both fields; the two blocks below
									// handle each field alone. By C# precedence, the condition is
									// KeepTogether -1, or both KeepTogetherState4 and
									// KeepTogetherState5 equal to -1.
									if (oPPSOrderPos.oMember.get_lProp("KeepTogether",0) == -1 || oPPSOrderPos.oMember.get_lProp("KeepTogetherState4",0) == -1 && oPPSOrderPos.oMember.get_lProp("KeepTogetherState5",0) == -1)
									{
										int lSubPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0);
                                        string sFilter;
										sFilter = "PPSOrderID=@PPSOrderID";

										QueryParams oSubOrderJournalPosStateParams = new QueryParams();
										oSubOrderJournalPosStateParams.AddParam("PPSOrderID", lSubPPSOrderID);
										bool bIsClosed = DataMethods.gbGetDBValuePQ(oclientinfo ,"IsClosed", "tdPPSOrders", sFilter, oSubOrderJournalPosStateParams , false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
										if (lSubPPSOrderID != 0 && bIsClosed == false)
										{
											decimal cScrapFactor = PPSOrderFunctions.gcGetOrderScrapFactor(oclientinfo, lSubPPSOrderID);
                                            // The AutoStockIn session value is set to true for the
                                            // length of the sub order call. If it did not exist
                                            // beforehand it is cleared afterwards; an entry that
                                            // already existed stays true.
                                            bool bResetComplete = oclientinfo.oSessionCache.gbExistsValue("PPSGeneralProperties", "PropertyValue", "AutoStockIn");
                                            oclientinfo.oSessionCache.gbSetValue("PPSGeneralProperties", "PropertyValue", "AutoStockIn", true);
                                            // The sub order receives the same lStateTypeID as this
                                            // call, so it also gets both states.
                                            if (!PPSOrderStateFunctions.gbSetOrderState(oclientinfo, lSubPPSOrderID, lStateTypeID, (cScrapFactor * cNewQuantity), true))
                                            {
                                                oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                                return false;
                                            }
                                            if (!bResetComplete) oclientinfo.oSessionCache.gbClearValue("PPSGeneralProperties", "PropertyValue", "AutoStockIn");
										}
									}
									// cCurrentQuantity is read from State4 and serves as the
									// previous value for both the State4 and the State5 writes and
									// actions.
									cCurrentQuantity = oPPSOrderPos.oStates.get_cProp("State4", 0M);
                                    // State4 is written only when it moves in the allowed
                                    // direction. Without reduction, 8 to 10 writes and 10 to 8
                                    // does not.
                                    if (!bReduceQuantity && (cNewQuantity > cCurrentQuantity) || (bReduceQuantity && cNewQuantity < cCurrentQuantity))
                                    {
                                        if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State4", cNewQuantity, cCurrentQuantity))
                                        {
                                            oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                                            return false;
                                        }
                                        oPPSOrderPos.oStates.set_Prop("State4", cNewQuantity);
                                    }
									// State5 is written with cNewQuantity without a direction
									// test, and its journal difference uses the State4 value as
									// the previous quantity.
									if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State5", cNewQuantity , cCurrentQuantity ))
									{
										oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
										return false;
									}
									oPPSOrderPos.oStates.set_Prop("State5", cNewQuantity);
									// Action 5 runs before action 4, and action 4 runs only if
									// State4 was actually moved above.
									if (!mbSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos, 5, lStateTypeID, cNewQuantity, cCurrentQuantity ))
									{
										oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
										return false;
									}
									if ((!bReduceQuantity && cNewQuantity > cCurrentQuantity) || (bReduceQuantity && cNewQuantity < cCurrentQuantity))
									{
										if (!mbSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos, 4, lStateTypeID, cNewQuantity, cCurrentQuantity))
										{
											oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
											return false;
										}
									}
								}
								// State4 alone is handled like State2 and State3, using
								// KeepTogetherState4 and the closed test on raise; lowering it
								// runs no state action.
								if (rsState["SetState4"].lValue != 0 && !rsState["SetState5"].bValue)
								{
									cCurrentQuantity = oPPSOrderPos.oStates.get_cProp("State4", 0M);
									if (cNewQuantity > cCurrentQuantity)
									{
										if (oPPSOrderPos.oMember.get_lProp("KeepTogether",0) == -1 || oPPSOrderPos.oMember.get_lProp("KeepTogetherState4",0) == -1)
										{
											int lSubPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0);
                                            string sFilter;

											sFilter = "PPSOrderID=@PPSOrderID";
											QueryParams oSubOrderJournalPosStateParams = new QueryParams();
											oSubOrderJournalPosStateParams.AddParam("PPSOrderID", lSubPPSOrderID);
											bool bIsClosed = DataMethods.gbGetDBValuePQ(oclientinfo ,"IsClosed", "tdPPSOrders", sFilter, oSubOrderJournalPosStateParams , false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
											if (lSubPPSOrderID != 0 && bIsClosed == false)
											{
												decimal cScrapFactor = PPSOrderFunctions.gcGetOrderScrapFactor(oclientinfo, lSubPPSOrderID);
												if (!PPSOrderStateFunctions.gbSetOrderState(oclientinfo, lSubPPSOrderID, 4, (cScrapFactor * cNewQuantity), true ))
												{
													oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
													return false;
												}
											}
										}
										if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State4", cNewQuantity , cCurrentQuantity ))
										{
											oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
											return false;
										}
										oPPSOrderPos.oStates.set_Prop("State4", cNewQuantity);
										if (!mbSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos, 4, lStateTypeID, cNewQuantity, cCurrentQuantity ))
										{
											oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
											return false;
										}
									} 
									else if (bReduceQuantity && cNewQuantity < cCurrentQuantity)
									{
										if (oPPSOrderPos.oMember.get_lProp("KeepTogether",0) == -1 || oPPSOrderPos.oMember.get_lProp("KeepTogetherState4",0) == -1)
										{
											int lSubPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0);
											if (lSubPPSOrderID != 0)
											{
												decimal cScrapFactor = PPSOrderFunctions.gcGetOrderScrapFactor(oclientinfo, lSubPPSOrderID);
												if (!PPSOrderStateFunctions.gbSetOrderState(oclientinfo, lSubPPSOrderID, 4, (cScrapFactor * cNewQuantity), true))
												{
													oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
													return false;
												}
											}
										}
										if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State4", cNewQuantity , cCurrentQuantity ))
										{
											oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
											return false;
										}
										oPPSOrderPos.oStates.set_Prop("State4", cNewQuantity);
									}
								}
								// State5 alone is handled the same way, using KeepTogetherState5.
								if (rsState["SetState5"].lValue != 0 && !rsState["SetState4"].bValue)
								{
									cCurrentQuantity = oPPSOrderPos.oStates.get_cProp("State5", 0M);
									if (cNewQuantity > cCurrentQuantity)
									{
										if (oPPSOrderPos.oMember.get_lProp("KeepTogether",0) == -1 || oPPSOrderPos.oMember.get_lProp("KeepTogetherState5",0) == -1)
										{
											int lSubPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0);
                                            string sFilter;
											sFilter = "PPSOrderID=@PPSOrderID";

											QueryParams oSubOrderJournalPosStateParams = new QueryParams();
											oSubOrderJournalPosStateParams.AddParam("PPSOrderID", lSubPPSOrderID);
											bool bIsClosed = DataMethods.gbGetDBValuePQ(oclientinfo ,"IsClosed", "tdPPSOrders", sFilter, oSubOrderJournalPosStateParams , false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

											if (lSubPPSOrderID != 0 && bIsClosed == false)
											{
												decimal cScrapFactor = PPSOrderFunctions.gcGetOrderScrapFactor(oclientinfo, lSubPPSOrderID);
												if (!PPSOrderStateFunctions.gbSetOrderState(oclientinfo, lSubPPSOrderID, 5, (cScrapFactor * cNewQuantity), true))
												{
													oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
													return false;
												}
											}
										}
										if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State5", cNewQuantity , cCurrentQuantity ))
										{
											oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
											return false;
										}
										oPPSOrderPos.oStates.set_Prop("State5", cNewQuantity);
										if (!mbSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos, 5, lStateTypeID, cNewQuantity, cCurrentQuantity))
										{
											oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
											return false;
										}
									} 
									else if (bReduceQuantity && cNewQuantity < cCurrentQuantity)
									{
										if (oPPSOrderPos.oMember.get_lProp("KeepTogether",0) == -1 || oPPSOrderPos.oMember.get_lProp("KeepTogetherState5",0) == -1)
										{
											int lSubPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0);
											if (lSubPPSOrderID != 0)
											{
												decimal cScrapFactor = PPSOrderFunctions.gcGetOrderScrapFactor(oclientinfo, lSubPPSOrderID);
												if (!PPSOrderStateFunctions.gbSetOrderState(oclientinfo, lSubPPSOrderID, 5, (cScrapFactor * cNewQuantity), true))
												{
													oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
													return false;
												}
											}
										}
										if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State5", cNewQuantity , cCurrentQuantity ))
										{
											oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
											return false;
										}
										oPPSOrderPos.oStates.set_Prop("State5", cNewQuantity);
									}
								}
							}
						}
						// A nonzero OverQuantityComplete on the order's component takes precedence
						// and is reduced by one; zero falls back to the PPS property for the order
						// configuration. A component value of 2 becomes 1, which turns off the
						// quantity comparisons below, while a component value of 1 becomes 0,
						// which keeps them.
						int lOverQuantityComplete = DataMethods.glGetDBValue(oclientinfo, "OverQuantityComplete", "tdComponents", "ComponentID="+oPPSOrder.oMember.get_lProp("ComponentID", 0), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						if (lOverQuantityComplete == 0) lOverQuantityComplete = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "OverQuantityComplete", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", "")); else lOverQuantityComplete -= 1;
						//Fehler werfen, wenn Auftrag in Bearbeitung gesetzt wird, aber der Auftrag nicht zurückgemeldet wurde
						if (DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State5", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) > 0 && DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State4", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) == 0)
						{
							// These presence checks round to four decimals, so residues below
							// 0.00005 count as zero. They run for every position that passed the
							// State1 test, whichever fields this call wrote.
							sDetails = Dictionary.gsTranslate(oclientinfo, "Die Statusänderung für Position $1$ kann nicht durchgeführt werden, da die Position nicht 'Rückgemeldet' ist.");
							sDetails = StringFunctions.Replace(sDetails, "$1$", oPPSOrderPos.oMember.get_sProp("PosNumber", ""), true);
							oclientinfo.oErrors.bAdd(sDetails);
							oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
							return false;
						}
						//Fehler werfen, wenn Auftrag rückgemeldet wird, aber der Auftrag nicht freigegeben wurde
						if (DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State4", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) > 0 && DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State3", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) == 0)
						{
							sDetails = Dictionary.gsTranslate(oclientinfo, "Die Statusänderung für Position $1$ kann nicht durchgeführt werden, da die Position nicht 'Freigegeben' ist.");
							sDetails = StringFunctions.Replace(sDetails, "$1$", oPPSOrderPos.oMember.get_sProp("PosNumber", ""), true);
							oclientinfo.oErrors.bAdd(sDetails);
							oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
							return false;
						}
						//Fehler werfen, wenn Auftrag freigegeben wird, aber der Auftrag noch nicht eingeplant wurde
						if (DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State3", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) > 0 && DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State2", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) == 0)
						{
							sDetails = Dictionary.gsTranslate(oclientinfo, "Die Statusänderung für Position $1$ kann nicht durchgeführt werden, da die Position nicht 'Eingeplant' ist.");
							sDetails = StringFunctions.Replace(sDetails, "$1$", oPPSOrderPos.oMember.get_sProp("PosNumber", ""), true);
							oclientinfo.oErrors.bAdd(sDetails);
							oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
							return false;
						}

						//Fehler werfen, wenn Auftrag eingeplant wird, aber der Auftrag noch nicht erfasst wurde
						if (DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State2", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) > 0 && DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State1", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) == 0)
						{
							sDetails = Dictionary.gsTranslate(oclientinfo, "Die Statusänderung für Position $1$ kann nicht durchgeführt werden, da die Position nicht 'Erfasst' ist.");
							sDetails = StringFunctions.Replace(sDetails, "$1$", oPPSOrderPos.oMember.get_sProp("PosNumber", ""), true);
							oclientinfo.oErrors.bAdd(sDetails);
							oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
							return false;
						}

						//Fehler werfen, wenn bei einer Rückgemeldeten Position die Fertigmeldungsmenge größer ist als die Bestätigte Menge
						if (lOverQuantityComplete != 1)
						{
							// Unless lOverQuantityComplete is 1, no state may exceed the one
							// before it; for example, State4 7 with State3 5 fails. The messages
							// show the unrounded stored values.
							if (DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State5", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) > DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State4", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial))
							{
								sDetails = Dictionary.gsTranslate(oclientinfo, "Die Statusänderung für Position $3$ kann nicht durchgeführt werden, da die Menge 'Fertiggemeldet' $1$ größer als die Menge 'Rückgemeldet' $2$ ist.");
								sDetails = StringFunctions.Replace(sDetails, "$1$", oPPSOrderPos.oStates.get_sProp("State5", ""), true);
								sDetails = StringFunctions.Replace(sDetails, "$2$", oPPSOrderPos.oStates.get_sProp("State4", ""), true);
								sDetails = StringFunctions.Replace(sDetails, "$3$", oPPSOrderPos.oMember.get_sProp("PosNumber", ""), true);
								oclientinfo.oErrors.bAdd(sDetails);
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
							//Fehler werfen, wenn bei einer Feigegebenen Position die Rückmeldemenge größer ist als die Freigegebene Menge
							if (DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State4", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) > DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State3", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial))
							{
								sDetails = Dictionary.gsTranslate(oclientinfo, "Die Statusänderung für Position $3$ kann nicht durchgeführt werden, da die Menge 'Rückgemeldet' $1$ größer als die Menge 'Freigegeben' $2$ ist.");
								sDetails = StringFunctions.Replace(sDetails, "$1$", oPPSOrderPos.oStates.get_sProp("State4", ""), true);
								sDetails = StringFunctions.Replace(sDetails, "$2$", oPPSOrderPos.oStates.get_sProp("State3", ""), true);
								sDetails = StringFunctions.Replace(sDetails, "$3$", oPPSOrderPos.oMember.get_sProp("PosNumber", ""), true);
								oclientinfo.oErrors.bAdd(sDetails);
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
							//Fehler werfen, wenn bei einer Eingeplannten Position die Feigegebene Menge größer ist als die Eingeplannte Menge
							if (DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State3", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) > DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State2", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial))
							{
								sDetails = Dictionary.gsTranslate(oclientinfo, "Die Statusänderung für Position $3$ kann nicht durchgeführt werden, da die Menge 'Freigegeben' $1$ größer als die Menge 'Eingeplant' $2$ ist.");
								sDetails = StringFunctions.Replace(sDetails, "$1$", oPPSOrderPos.oStates.get_sProp("State3", ""), true);
								sDetails = StringFunctions.Replace(sDetails, "$2$", oPPSOrderPos.oStates.get_sProp("State2", ""), true);
								sDetails = StringFunctions.Replace(sDetails, "$3$", oPPSOrderPos.oMember.get_sProp("PosNumber", ""), true);
								oclientinfo.oErrors.bAdd(sDetails);
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
							//Fehler werfen, wenn bei einer Erfassten Position die Eingänografte Position größer ist als die Erfasste Menge
							if (DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State2", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial) > DataTypeFunctions.gcRound(oPPSOrderPos.oStates.get_cProp("State1", 0M), 4, DataTypeFunctions.wfEnumRoundMode.wfRoundCommercial))
							{
								sDetails = Dictionary.gsTranslate(oclientinfo, "Die Statusänderung für Position $3$ kann nicht durchgeführt werden, da die Menge 'Eingeplant' $1$ größer als die Menge 'Erfasst' $2$ ist.");
								sDetails = StringFunctions.Replace(sDetails, "$1$", oPPSOrderPos.oStates.get_sProp("State2", ""), true);
								sDetails = StringFunctions.Replace(sDetails, "$2$", oPPSOrderPos.oStates.get_sProp("State1", ""), true);
								sDetails = StringFunctions.Replace(sDetails, "$3$", oPPSOrderPos.oMember.get_sProp("PosNumber", ""), true);
								oclientinfo.oErrors.bAdd(sDetails);
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
						}

						// The after-event receives the position, the order and all call
						// parameters, including both the scaled and the unscaled change. A handler
						// returning false rolls back the whole call, using its sDetails as the
						// error text.
						DynamicObject oEventObject = new DynamicObject();
						sDetails = "";
						oEventObject.set_Prop("PPSOrderPos", oPPSOrderPos);
						oEventObject.set_Prop("PPSOrder", oPPSOrder);
						oEventObject.set_Prop("StateTypeID", lStateTypeID);
						oEventObject.set_Prop("StateQuantityChange", cStateQuantityChange);
						oEventObject.set_Prop("TempStateQuantityChange", cTempStateQuantityChange);
						oEventObject.set_Prop("IsQuantitySum", bIsQuantitySum);
						oEventObject.set_Prop("OnlyComponentPosType", lOnlyComponentPosType);
						oEventObject.set_Prop("ReduceQuantity", bReduceQuantity);
						if (!SysEvents.gbRaiseAfterEventObject(oclientinfo, "PPS", "SetOrderPosState", "", oEventObject, ref sDetails))
						{
							oclientinfo.oErrors.bAdd(sDetails);
							oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
							return false;
						}
					}
				}
				// The single commit is reached only after every position and every recursion level
				// has passed.
				oclientinfo.oDataConn.gbCommitTrans(oclientinfo);
				return true;
			}
			catch
			{
				// The catch rolls back but adds no message, so an exception shows up only as a
				// false result.
				oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
				return false;
			}
		}

		/// <summary>
		/// StateField wird der vorgebene Status auf 0 gesetzt
		/// </summary>
		/// <param name="oclientinfo"></param>
		/// <param name="oPPSOrderPositions"></param>
		/// <param name="sStateField"></param>
		public static bool gbClearState(ClientInfo oclientinfo, PPSOrderPositions oPPSOrderPositions, string sStateField)
		{
			// Sets sStateField to 0 for every position and its children, children first, with
			// journal entries of minus the current value. No transaction is opened here, and the
			// in-memory oStates values are left unchanged.
			try
			{
				foreach (PPSOrderPos oPPSOrderPos in oPPSOrderPositions)
				{
					if (!gbClearState(oclientinfo, oPPSOrderPos.oPositions, sStateField)) return false;
					// The current value from oStates is passed as the previous quantity, so the
					// journal receives 0 minus that value, for example -6 for State3 6.
					if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), sStateField , 0 , oPPSOrderPos.oStates.get_cProp(sStateField, 0M))) return false;
				}
				return true;
			}
			catch (Exception e)
			{
				oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "Unbekannter Fehler beim zurücksetzen des Auftragsstatus "+sStateField+":")+e.Message);
				return false;
			}
		}

		/// <summary>
		/// Löscht den vorgebenen Status absteigend des vorgebenen Wertes, wenn der Auftrag nachfolgende Stati hat.
		/// </summary>
		/// <param name="oclientinfo"></param>
		/// <param name="oPPSOrderPositions"></param>
		/// <param name="lStateTypeID"></param>
		/// <returns></returns>
		public static bool gbReSetState(ClientInfo oclientinfo, PPSOrderPositions oPPSOrderPositions, int lStateTypeID)
		{
			int lSubPPSOrderID;
			// An empty collection returns true without loading anything.
			if (oPPSOrderPositions.lCount() < 1) return true;
			PPSOrder oPPSOrder = new PPSOrder();
			PPSOrderPos oPPSOrderPos = oPPSOrderPositions[0];
			// The order is taken from the first position's PPSOrderID, so the whole collection is
			// treated as belonging to that one order.
			lSubPPSOrderID = oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0); 
			oPPSOrder.bLoad(oclientinfo,lSubPPSOrderID, true, true);
			return gbReSetState(oclientinfo, oPPSOrder, oPPSOrderPositions, lStateTypeID) ;

		}

		/// <summary>
		/// Löscht den vorgebenen Status absteigend des vorgebenen Wertes, wenn der Auftrag nachfolgende Stati hat.
		/// </summary>
		/// <param name="oclientinfo"></param>
		/// <param name="oPPSOrder"></param>
		/// <param name="oPPSOrderPositions"></param>
		/// <param name="lStateTypeID"></param>
		/// <returns></returns>
		public static bool gbReSetState(ClientInfo oclientinfo, PPSOrder oPPSOrder, PPSOrderPositions oPPSOrderPositions , int lStateTypeID)
		{
			try
			{
				// Clears the state fields flagged by the state type, from State5 down to State1,
				// for each position after its children, running the reset action for each cleared
				// field and then checking the chain, all within one transaction.
				oclientinfo.oDataConn.gbBeginTrans(oclientinfo);
				Recordset rsState = DataMethods.grsGetDBRecordsetCache(oclientinfo, "*", "tdPPSStateTypes", "PPSStateTypeID="+lStateTypeID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (rsState.EOF)
				{
					oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "StatusTyp existiert nicht:")+lStateTypeID.ToString());
					oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
					return false;
				}
				decimal cStateQuantityChange;
				foreach(PPSOrderPos oPPSOrderPos in oPPSOrderPositions)
				{
					if (!oPPSOrderPos.bLoadStates(oclientinfo))
					{
						oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
						return false;
					}
					// Children are reset before their parent, using the same order object.
					if (oPPSOrderPos.oPositions.lCount() > 0)
					{
						if (!gbReSetState(oclientinfo, oPPSOrder, oPPSOrderPos.oPositions, lStateTypeID))
						{
							oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
							return false;
						}
					}
					// State5, State3, State2 and State1 are cleared only when above zero. State4
					// is cleared, and its reset action run, whenever SetState4 is flagged, even
					// when it is already zero.
					if (rsState["SetState5"].lValue != 0)
					{
						cStateQuantityChange = oPPSOrderPos.oStates.get_cProp("State5", 0M);
						if (cStateQuantityChange > 0)
						{
							if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State5", 0 , oPPSOrderPos.oStates.get_cProp("State5", 0M) ))
							{
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
							// The in-memory value is zeroed so the checks at the end of the loop
							// see the cleared state.
							oPPSOrderPos.oStates.set_Prop("State5", 0);
							if (!mbReSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos, 5))
							{
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
						}
					}
					if (rsState["SetState4"].lValue != 0)
					{
						if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State4", 0 , oPPSOrderPos.oStates.get_cProp("State4", 0M) ))
						{
							oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
							return false;
						}
						oPPSOrderPos.oStates.set_Prop("State4", 0);
						if (!mbReSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos, 4))
						{
							oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
							return false;
						}
					}
					if (rsState["SetState3"].lValue != 0)
					{
						cStateQuantityChange = oPPSOrderPos.oStates.get_cProp("State3", 0M);
						if (cStateQuantityChange > 0)
						{
							if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State3", 0 , oPPSOrderPos.oStates.get_cProp("State3", 0M) ))
							{
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
							oPPSOrderPos.oStates.set_Prop("State3", 0);
							if (!mbReSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos, 3))
							{
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
						}
					}
					if (rsState["SetState2"].lValue != 0)
					{
						cStateQuantityChange = oPPSOrderPos.oStates.get_cProp("State2", 0M);
						if (cStateQuantityChange > 0)
						{
							if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State2", 0 , oPPSOrderPos.oStates.get_cProp("State2", 0M) ))
							{
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
							oPPSOrderPos.oStates.set_Prop("State2", 0);
							if (!mbReSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos, 2))
							{
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
						}
					}
					if (rsState["SetState1"].lValue != 0)
					{
						cStateQuantityChange = oPPSOrderPos.oStates.get_cProp("State1", 0M);
						if (cStateQuantityChange > 0)
						{
							if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State1", 0 , oPPSOrderPos.oStates.get_cProp("State1", 0M) ))
							{
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
							oPPSOrderPos.oStates.set_Prop("State1", 0);
							if (!mbReSetStateAction(oclientinfo, oPPSOrder, oPPSOrderPos, 1))
							{
								oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
								return false;
							}
						}
					}
					//Fehler werfen, wenn bei einer Rückgemeldeten Position die Fertigmeldungsmenge größer ist als die Bestätigte Menge
					if (oPPSOrderPos.oStates.get_cProp("State5", 0M) > oPPSOrderPos.oStates.get_cProp("State4", 0M) && rsState["SetState5"].lValue != 0)
					{
						// Each of these four checks compares a state with its predecessor, but
						// only when the state type flags the larger state; the values come from
						// oStates, not from the table.
						string sDetails = Dictionary.gsTranslate(oclientinfo, "Die Statusänderung für Position $3$ kann nicht durchgeführt werden, da die Menge 'Fertiggemeldet' $1$ größer als die Menge 'Rückgemeldet' $2$ ist.");
						sDetails = StringFunctions.Replace(sDetails, "$1$", oPPSOrderPos.oStates.get_sProp("State5", ""), true);
						sDetails = StringFunctions.Replace(sDetails, "$2$", oPPSOrderPos.oStates.get_sProp("State4", ""), true);
						sDetails = StringFunctions.Replace(sDetails, "$3$", oPPSOrderPos.oMember.get_sProp("PosNumber", ""), true);
						oclientinfo.oErrors.bAdd(sDetails);
						oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
						return false;
					}
					//Fehler werfen, wenn bei einer Feigegebenen Position die Rückmeldemenge größer ist als die Freigegebene Menge
					if (oPPSOrderPos.oStates.get_cProp("State4", 0M) > oPPSOrderPos.oStates.get_cProp("State3", 0M) && rsState["SetState4"].lValue != 0)
					{
						string sDetails = Dictionary.gsTranslate(oclientinfo, "Die Statusänderung für Position $3$ kann nicht durchgeführt werden, da die Menge 'Rückgemeldet' $1$ größer als die Menge 'Freigegeben' $2$ ist.");
						sDetails = StringFunctions.Replace(sDetails, "$1$", oPPSOrderPos.oStates.get_sProp("State4", ""), true);
						sDetails = StringFunctions.Replace(sDetails, "$2$", oPPSOrderPos.oStates.get_sProp("State3", ""), true);
						sDetails = StringFunctions.Replace(sDetails, "$3$", oPPSOrderPos.oMember.get_sProp("PosNumber", ""), true);
						oclientinfo.oErrors.bAdd(sDetails);
						oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
						return false;
					}
					//Fehler werfen, wenn bei einer Eingeplannten Position die Feigegebene Menge größer ist als die Eingeplannte Menge
					if (oPPSOrderPos.oStates.get_cProp("State3", 0M) > oPPSOrderPos.oStates.get_cProp("State2", 0M) && rsState["SetState3"].lValue != 0)
					{
						string sDetails = Dictionary.gsTranslate(oclientinfo, "Die Statusänderung für Position $3$ kann nicht durchgeführt werden, da die Menge 'Freigegeben' $1$ größer als die Menge 'Eingeplant' $2$ ist.");
						sDetails = StringFunctions.Replace(sDetails, "$1$", oPPSOrderPos.oStates.get_sProp("State3", ""), true);
						sDetails = StringFunctions.Replace(sDetails, "$2$", oPPSOrderPos.oStates.get_sProp("State2", ""), true);
						sDetails = StringFunctions.Replace(sDetails, "$3$", oPPSOrderPos.oMember.get_sProp("PosNumber", ""), true);
						oclientinfo.oErrors.bAdd(sDetails);
						oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
						return false;
					}
					//Fehler werfen, wenn bei einer Erfassten Position die Eingänografte Position größer ist als die Erfasste Menge
					if (oPPSOrderPos.oStates.get_cProp("State2", 0M) > oPPSOrderPos.oStates.get_cProp("State1", 0M) && rsState["SetState2"].lValue != 0)
					{
						string sDetails = Dictionary.gsTranslate(oclientinfo, "Die Statusänderung für Position $3$ kann nicht durchgeführt werden, da die Menge 'Eingeplant' $1$ größer als die Menge 'Erfasst' $2$ ist.");
						sDetails = StringFunctions.Replace(sDetails, "$1$", oPPSOrderPos.oStates.get_sProp("State2", ""), true);
						sDetails = StringFunctions.Replace(sDetails, "$2$", oPPSOrderPos.oStates.get_sProp("State1", ""), true);
						sDetails = StringFunctions.Replace(sDetails, "$3$", oPPSOrderPos.oMember.get_sProp("PosNumber", ""), true);
						oclientinfo.oErrors.bAdd(sDetails);
						oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
						return false;
					}
				}
				oclientinfo.oDataConn.gbCommitTrans(oclientinfo);
				return true;
			}
			catch
			{
				oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
				return false;
			}
		}


        /// <summary>
        /// Nimmt die Planungen und Belegungen der Position zurück
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="oPPSOrderPos"></param>
        public static bool gbClearStateAction(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos)
		{
			// Undoes planning and allocations for one position. Product planning is changed by
			// minus the full State2 (with true) and minus the full State1 (with false). The
			// allocation plan is then terminated when SetAllocationToEnd is -1 for the order's
			// configuration, or deleted otherwise. Failures and exceptions return false with no
			// message and no transaction.
			try
			{
                oPPSOrderPos.bLoadStates(oclientinfo);
                // The stored quantities are passed negated, for example -8 for State2 8.
                if (!PPSOrderProductPlannungFunctions.gbOrderPosChangeProductPlanning(oclientinfo, oPPSOrderPos, -1 * oPPSOrderPos.oStates.get_cProp("State2", 0M), true)) return false;
                if (!PPSOrderProductPlannungFunctions.gbOrderPosChangeProductPlanning(oclientinfo, oPPSOrderPos, -1 * oPPSOrderPos.oStates.get_cProp("State1", 0M), false)) return false;
                int lSetAllocationToEnd;
                // The order's PPSOrderConfigID is read from the database to select the property
                // set.
                int lFormID = DataMethods.glGetDBValue(oclientinfo, "PPSOrderConfigID", "tdPPSOrders", "PPSOrderID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0).ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                lSetAllocationToEnd = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "SetAllocationToEnd", DataTypeFunctions.gsCStr(lFormID));
				if (lSetAllocationToEnd == -1)
				{
					if (!PPSOrderScheduleFunctions.gbTerminateAllocationPlan(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0))) return false;
				}
				else
				{
					if (!PPSOrderScheduleFunctions.gbDeleteAllocationPlan(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0))) return false;
				}

				return true;
			}
			catch 
			{
				return false;
			}
		}

        /// <summary>
        /// Setzt den Druckstatus der Position
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="oPPSOrderPos"></param>
        /// <param name="cStateQuantityChange"></param>
        public static bool gbSetOrderPosPrintState(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos , decimal cStateQuantityChange)
		{
			// Writes cStateQuantityChange as the new StatePrint value, not as an increment;
			// mbSetStateQuantity writes no journal entry for StatePrint.
			return (mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "StatePrint" , cStateQuantityChange , oPPSOrderPos.oStates.get_cProp("StatePrint", 0M)));
		}

		/// <summary>
		/// Setzt den Druckstatus der Position zurück
		/// </summary>
		/// <param name="oclientinfo"></param>
		/// <param name="oPPSOrderPos"></param>
		/// <param name="cStateQuantityChange"></param>
		public static bool gbReSetOrderPosPrintState(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos , decimal cStateQuantityChange)
		{
			// Performs the same write as gbSetOrderPosPrintState: the passed value becomes the
			// StatePrint value, so resetting means passing the lower value wanted, for example 0.
			return (mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "StatePrint" , cStateQuantityChange , oPPSOrderPos.oStates.get_cProp("StatePrint", 0M)));
		}

		/// <summary>
		///  StateQuantityChange wird der vorgebene Status auf oPPSOrderPos.oStates.sStateField ... abzüglich der aktuellen Quantity ( oPPSOrderPos.oStates.sStatefield) gesetzt
		/// </summary>
		/// <param name="oclientinfo"></param>
		/// <param name="lPPSOrderPosID"></param>
		/// <param name="sStateField"></param>
		/// <param name="cQuantity"></param>
		/// <param name="cCurrentQuantity"></param>
		private static bool mbSetStateQuantity(ClientInfo oclientinfo, int lPPSOrderPosID, string sStateField , decimal cQuantity , decimal cCurrentQuantity)
		{
			// Default overload, with the negative-quantity check active.
			return mbSetStateQuantity(oclientinfo, lPPSOrderPosID, sStateField , cQuantity , cCurrentQuantity , false);
		}
		/// <summary>
		/// Writes one state field of one position. It updates the tdPPSOrderPosStates row when one
		/// exists, or else inserts a row holding only that field. For any field except StatePrint
		/// it also records cQuantity minus cCurrentQuantity in the session journal of the
		/// position's order. It returns false with an error for a negative quantity, unless
		/// bIgnoreQuantityCheck is set, and when a write affects no rows.
		/// </summary>
		private static bool mbSetStateQuantity(ClientInfo oclientinfo, int lPPSOrderPosID, string sStateField , decimal cQuantity , decimal cCurrentQuantity , bool bIgnoreQuantityCheck)
		{
			try
			{
				string sSQL;
                // Only mbReducePosState passes true here. Every other caller keeps the check, so a
                // computed negative value, such as a delta-mode reduction below zero, fails at
                // this point.
                if ((cQuantity < 0) && (!bIgnoreQuantityCheck))
                {
                    oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "Es wird versucht einnen negativen Positionsstatus zu setzen. Statusfeld:") + sStateField);
                    return false;

                }
                QueryParams oParams = new QueryParams();
                oParams.AddParam("@lPPSOrderPosID", lPPSOrderPosID);
                // The existence test on PPSOrderPosID decides between update and insert.
                bool bExists = DataMethods.gbDBExistsPQ(oclientinfo, "PPSOrderPosID", "tdPPSOrderPosStates", "PPSOrderPosID=@lPPSOrderPosID", oParams,dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (bExists)
				{
                    string sSetValue = sStateField + " = @cQuantity";
                    QueryParams oSetParams = new QueryParams();
                    oSetParams.AddParamAsStr("@cQuantity", cQuantity);

                    string sWhere = "PPSOrderPosID = @lPPSOrderPosID";
                    QueryParams oWhereParams = new QueryParams();
                    oWhereParams.AddParam("@lPPSOrderPosID", lPPSOrderPosID);

					// Zero affected rows counts as failure.
					if (DataMethods2.glDBUpdatePQ(oclientinfo, "tdPPSOrderPosStates", sSetValue, sWhere, oSetParams, oWhereParams)==0)
					{
						oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "Fehler bei Aktualisieren des Positionsstatus:")+lPPSOrderPosID.ToString());
						return false;
					}
				}
				else
				{
					// The insert text is built by replacing placeholders $1$ to $3$ with the field
					// name, the position ID and the quantity formatted by DataTypeFunctions.Str.
					sSQL = "Insert tdPPSOrderPosStates(PPSOrderPosID,$1$) VALUES($2$,$3$)";
					sSQL = StringFunctions.Replace(sSQL, "$1$", sStateField, true);
					sSQL = StringFunctions.Replace(sSQL, "$2$", lPPSOrderPosID, true);
					sSQL = StringFunctions.Replace(sSQL, "$3$", DataTypeFunctions.Str(cQuantity), true);
                    if (DataMethods2.glDBExecutePQ(oclientinfo, sSQL, oParams) == 0)
					{
						oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "Fehler bei Einfügen des Positionsstatus:")+lPPSOrderPosID.ToString());
						return false;
					}
				}
                // StatePrint changes are not journaled.
                if (sStateField != "StatePrint")
                {
                    int iJournalID;
                    // The journal is keyed by order. The session cache entry CurrentJournal_ plus
                    // the order ID holds the journal ID; the first write for an order in a session
                    // draws a new ID from tdPPSJournals and stores it, so later writes for that
                    // order in the same session share one journal.
                    int lPPSOrderID = DataMethods.glGetDBValue(oclientinfo, "PPSOrderID", "tdPPSOrderPositions", "PPSOrderPosID=" + lPPSOrderPosID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    iJournalID = oclientinfo.oSessionCache.glGetValue("PPS", "CurrentJournal_" + lPPSOrderID.ToString(), "JournalID", 0);
                    if (iJournalID == 0)
                    {
                        iJournalID = RecordID.glGetNextRecordID(oclientinfo, "tdPPSJournals");
                        oclientinfo.oSessionCache.gbSetValue("PPS", "CurrentJournal_" + lPPSOrderID.ToString(), "JournalID", iJournalID);
                    }

					// Each position has one journal row per journal. An existing row gets the
					// field set to this call's difference; a missing row is inserted with a newly
					// drawn PPSJournalPosID.
					int iJournalPosID = DataMethods.glGetDBValue(oclientinfo, "PPSJournalPosID", "tdPPSJournalOrderPosStates", "PPSJournalID=" + iJournalID.ToString() + " and PPSOrderPosID=" + lPPSOrderPosID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (iJournalPosID != 0)
					{
                        string sSetValue = sStateField + " = @cQuantity";
                        QueryParams oSetParams = new QueryParams();
                        // The journal holds the difference, for example 4 when the field goes from
                        // 6 to 10 and -6 when it is cleared from 6.
                        oSetParams.AddParamAsStr("@cQuantity", cQuantity - cCurrentQuantity);

                        string sWhere = "PPSJournalPosID = @iJournalPosID";
                        QueryParams oWhereParams = new QueryParams();
                        oWhereParams.AddParam("@iJournalPosID", iJournalPosID);

                        if (DataMethods2.glDBUpdatePQ(oclientinfo, "tdPPSJournalOrderPosStates", sSetValue, sWhere, oSetParams, oWhereParams) == 0)
						{
							oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "Fehler bei Aktualisieren des PositionsJournals:")+lPPSOrderPosID.ToString());
							return false;
						}
					}
					else
					{
                        iJournalPosID = RecordID.glGetNextRecordID(oclientinfo, "tdPPSJournalOrderPosStates");
                        sSQL = "Insert tdPPSJournalOrderPosStates(PPSOrderPosID,$1$,PPSJournalPosID,PPSJournalID) VALUES($2$,$3$,$4$,$5$)";
                        sSQL = StringFunctions.Replace(sSQL, "$1$", sStateField, true);
                        sSQL = StringFunctions.Replace(sSQL, "$2$", lPPSOrderPosID, true);
                        sSQL = StringFunctions.Replace(sSQL, "$3$", DataTypeFunctions.Str(cQuantity - cCurrentQuantity), true);
                        sSQL = StringFunctions.Replace(sSQL, "$4$", iJournalPosID, true);
                        sSQL = StringFunctions.Replace(sSQL, "$5$", iJournalID, true);
                        if (DataMethods2.glDBExecute(oclientinfo, sSQL) == 0)
                        {
                            oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "Fehler bei Einfügen des PositionsJournals:")+lPPSOrderPosID.ToString());
                            return false;
                        }
                    }
                }
				return true;
			}
			catch (Exception e)
			{
				oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei Einfügen des Positionsstatus (Quantity):")+e.Message);
				return false;
			}
		}

        /// <summary>
        /// Runs the side effects configured in tdPPSStateActions for sStateID after a state field
        /// moved from cCurrentQuantity to cQuantity. These cover planning changes, reservations,
        /// confirmation entries, external orders and, for state 4, the allocation plan. An
        /// unchanged quantity returns true at once. Each step returns false on failure, and the
        /// caller rolls back.
        /// </summary>
        private static bool mbSetStateAction(ClientInfo oclientinfo, PPSOrder oPPSOrder, PPSOrderPos oPPSOrderPos, int sStateID, int lStateTypeID, decimal cQuantity , decimal cCurrentQuantity)
		{
			try
			{
				if (cQuantity == cCurrentQuantity) return true;
				Recordset rsStateAction = DataMethods.grsGetDBRecordsetCache(oclientinfo, "*", "tdPPSStateActions", "StateID="+DataTypeFunctions.glCInt(sStateID).ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				// A nonzero ChangePlanningNotConfirmedPos acts only when UsePlanningNotConfirmed
				// is -1 for the order configuration. Its value multiplies the quantity difference,
				// so -1 with a rise from 6 to 10 passes -4.
				if (rsStateAction["ChangePlanningNotConfirmedPos"].lValue != 0)
				{
					//Planungsmenge nicht zugesagt reduzieren
					bool bIsSetDeliveryDateToday;
					if (PPSOrderFunctions.glGetPPSProperty(oclientinfo, "UsePlanningNotConfirmed", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", "")) == -1)
					{
						// Without a delivery date, the position takes the DeliveryDate of the
						// sales order position, found through the order or its main order, or else
						// the current time. After planning, the date is set back to null.
						if (oPPSOrderPos.oMember.get_dtProp("DeliveryDate",DataTypeFunctions.dtNull) == DataTypeFunctions.dtNull)
						{
							QueryParams oQueryParams = new QueryParams();
							oQueryParams.AddParamInt("PPSOrderID", oPPSOrder.lPPSOrderID);
							oPPSOrderPos.oMember.set_Prop("DeliveryDate", DataMethods.gdtGetDBValuePQ(oclientinfo, "DeliveryDate", "tdSalesOrderPos sop INNER JOIN tdPPSOrders po ON sop.OrderPosID=po.SalesOrderPosID", "(CASE WHEN MainPPSOrderID=0 THEN PPSOrderID ELSE MainPPSOrderID END) = @PPSOrderID", oQueryParams, DateTime.MinValue, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
							if (oPPSOrderPos.oMember.get_dtProp("DeliveryDate",DataTypeFunctions.dtNull) == DataTypeFunctions.dtNull) oPPSOrderPos.oMember.set_Prop("DeliveryDate" ,DateTime.Now);
							bIsSetDeliveryDateToday = true;
						}
						else bIsSetDeliveryDateToday = false;
						// Only component and product positions change planning; other position
						// types skip it.
						if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent || oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
						{
							if (!PPSOrderProductPlannungFunctions.gbOrderPosChangeProductPlanning(oclientinfo, oPPSOrderPos, rsStateAction["ChangePlanningNotConfirmedPos"].lValue * (cQuantity - cCurrentQuantity), false)) return false;
						}
						if (bIsSetDeliveryDateToday) oPPSOrderPos.oMember.set_Prop("DeliveryDate",DataTypeFunctions.dtNull);
					}
				}
				if (rsStateAction["ChangeProductPlanningPos"].lValue != 0)
				{
					// Here a missing delivery date is taken from the current user's
					// tsTempPPSScheduling EndDate, or else today, and it stays set on the position
					// afterwards.
					if (oPPSOrderPos.oMember.get_dtProp("DeliveryDate",DataTypeFunctions.dtNull) == DataTypeFunctions.dtNull) oPPSOrderPos.oMember.set_Prop("DeliveryDate", DataMethods.gdtGetDBValue(oclientinfo, "EndDate", "tsTempPPSScheduling", "UserInitials="+DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser)+" And PPSOrderID="+oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0).ToString()+" and PPSOrderPosID="+oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString(), System.DateTime.Today, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
					if (oPPSOrderPos.oMember.get_dtProp("DeliveryDate",DataTypeFunctions.dtNull) == DataTypeFunctions.dtNull) oPPSOrderPos.oMember.set_Prop("DeliveryDate", DateTime.Today);
					//Produkte / Bauteile Planung gemäß der neuen Menge anpassen (Erhöhen)
					if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent || oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
					{
						// The flag value multiplies the difference, so 1 with a rise from 6 to 10
						// passes 4. This path passes true as the last argument, where the
						// not-confirmed path passes false.
						if (!PPSOrderProductPlannungFunctions.gbOrderPosChangeProductPlanning(oclientinfo, oPPSOrderPos, rsStateAction["ChangeProductPlanningPos"].lValue * (cQuantity - cCurrentQuantity) , true)) return false;
						// Reservations are added only for a positive flag value: for products when
						// UseReservationProducts is -1, and for components when
						// UseReservationSubOrder is -1, each also requiring gbUseReservation. A
						// zero result from glAddReservationPosition counts as failure.
						if (rsStateAction["ChangeProductPlanningPos"].lValue > 0)
						{
                            if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
							{// ANFANG UseReservationProducts
								if(PPSOrderFunctions.glGetPPSProperty(oclientinfo, "UseReservationProducts", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", "")) == -1)
								{
									//Reservierungen anlegen
									if (PPSOrderPosReservationFunctions.gbUseReservation(oclientinfo))
									{
										if (PPSOrderPosReservationFunctions.glAddReservationPosition(oclientinfo, oPPSOrder, oPPSOrderPos, cQuantity, cCurrentQuantity) == 0) return false;
									}
								}
							}
                            if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent)
							{// ANFANG UseReservationSubOrder
								if(PPSOrderFunctions.glGetPPSProperty(oclientinfo, "UseReservationSubOrder", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""))==-1)
								{
									//Reservierungen anlegen
									if (PPSOrderPosReservationFunctions.gbUseReservation(oclientinfo))
									{
										if (PPSOrderPosReservationFunctions.glAddReservationPosition(oclientinfo, oPPSOrder, oPPSOrderPos, cQuantity, cCurrentQuantity) == 0) return false;
									}
								}
							}
						}
					}
				}
				// A nonzero ChangeStockPos submits confirmation entries for this position, but
				// only when the position's bShowConfirm returns true.
				if (rsStateAction["ChangeStockPos"].lValue != 0)
				{
					if (oPPSOrderPos.bShowConfirm(oclientinfo))
					{
						int lOrderID = oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0);
						int lPosID = oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0);
						if (!PPSOrderConfirmFunctions.gbSubmitPPSOrderConfirmEntries(oclientinfo, lOrderID, lPosID)) return false;
					}
				}
				// CreateExternal must be exactly -1. It creates an external order for work process
				// positions and for component positions without a sub order, passing both
				// quantities.
				if (rsStateAction["CreateExternal"].lValue == -1)
				{
					//Extern Arbeitsgang
                    if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
					{
						if (!PPSOrderExternalProductionFunctions.gbCreateExternalOrder(oclientinfo, oPPSOrder, oPPSOrderPos, cQuantity , cCurrentQuantity)) return false;
					}

					//Extern Rohmaterial
                    if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent && oPPSOrderPos.oMember.get_lProp("PPSSubOrderID",0) == 0)
					{
						if (!PPSOrderExternalProductionFunctions.gbCreateExternalOrder(oclientinfo, oPPSOrder, oPPSOrderPos, cQuantity , cCurrentQuantity)) return false;
					}
				}
                // For state 4 with SetAllocationToEnd_Confirm -1, the allocation plan is
                // terminated at the new quantity and IsSetAllocationToEnd is set to -1 both in
                // memory and in tdPPSOrderPositions; mbReSetStateAction sets it back to 0.
                if (DataTypeFunctions.glCInt(sStateID) == 4)
                {
					int lFormID = DataMethods.glGetDBValue(oclientinfo, "PPSOrderConfigID", "tdPPSOrders", "PPSOrderID="+oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0).ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					int lSetAllocationToEnd_Confirm;
					lSetAllocationToEnd_Confirm = PPSOrderFunctions.glGetPPSProperty(oclientinfo, "SetAllocationToEnd_Confirm", 0, lFormID);
					if (lSetAllocationToEnd_Confirm == -1)
					{
						if (!PPSOrderScheduleFunctions.gbTerminateAllocationPlan(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), cQuantity)) return false;
						//Property: IsSetAllocationToEnd = -1
						oPPSOrderPos.oMember.set_Prop("IsSetAllocationToEnd",-1);
                        DataMethods2.glDBUpdate(oclientinfo, "tdPPSOrderPositions", "IsSetAllocationToEnd=-1", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString()) ;
                    }
                }

				return true;
			}
			catch (Exception e)
			{
				oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei Einfügen des Positionsstatus (Action):")+e.Message);
				return false;
			}
		}

        /// <summary>
        /// Runs the reset side effects for state lStateID of one position. It first lowers the
        /// other states by the journal amounts recorded together with this state. It then takes a
        /// remaining quantity from a lower stored state and adjusts planning, removes confirmations
        /// and reservations, and deletes allocations as tdPPSStateActions configures. It does not
        /// update oStates.
        /// </summary>
        private static bool mbReSetStateAction(ClientInfo oclientinfo, PPSOrder oPPSOrder, PPSOrderPos oPPSOrderPos, int lStateID)
        {
            try
            {
                Recordset rsStateAction = DataMethods.grsGetDBRecordsetCache(oclientinfo, "*", "tdPPSStateActions", "StateID=" + lStateID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                string sFilter;
                // The filter selects journal rows where this state and at least one other state
                // are nonzero. An ID outside 1 to 5 uses a filter that matches no row.
                switch (lStateID)
                {
                    case 1:
                        sFilter = "State1<>0 AND (State2<>0 OR State3<>0 OR State4<>0 OR State5<>0)";
                        break;
                    case 2:
                        sFilter = "State2<>0 AND (State1<>0 OR State3<>0 OR State4<>0 OR State5<>0)";
                        break;
                    case 3:
                        sFilter = "State3<>0 AND (State1<>0 OR State2<>0 OR State4<>0 OR State5<>0)";
                        break;
                    case 4:
                        sFilter = "State4<>0 AND (State1<>0 OR State2<>0 OR State3<>0 OR State5<>0)";
                        break;
                    case 5:
                        sFilter = "State5<>0 AND (State1<>0 OR State2<>0 OR State3<>0 OR State4<>0)";
                        break;
                    default:
                        sFilter = "1=2";
                        break;
                }

                sFilter = DataTools.gsClauseAnd(sFilter, "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString());
                // Sums each state over those rows only. A SQL aggregate without GROUP BY yields a
                // single row, so the while loop below runs once.
                Recordset rsStatePreAction = DataMethods.grsGetDBRecordset(oclientinfo, "SUM(State1) as State1,SUM(State2) as State2,SUM(State3) as State3,SUM(State4) as State4,SUM(State5) as State5", "tdPPSJournalOrderPosStates", sFilter, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

				decimal cNewQuantity;
				decimal cCurrentQuantity;
				decimal cStateSum;
                while (rsStatePreAction.EOF == false)
                {
                    //Status zurücknehmen die mit dem aktuellem Status kombiniert werden dürfen
                    for (int sStateField = 1; sStateField <= 5; sStateField++)
                    {
                        if (sStateField != lStateID)
                        {
                            // cStateSum is the field's total over all journal rows of the
                            // position, not only over the combined rows.
                            cStateSum = DataMethods.gcGetDBValue(oclientinfo, "SUM(State" + sStateField.ToString() + ")", "tdPPSJournalOrderPosStates", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
							// A field is lowered only when the combined rows recorded some of it
							// and its journal total exceeds PosQuantity. The new value is the
							// in-memory state minus the combined amount, floored at 0: State3 10
							// minus 4 gives 6, and 3 minus 4 gives 0.
							if (rsStatePreAction["State" + sStateField.ToString()].cValue > 0 && cStateSum > oPPSOrderPos.oMember.get_cProp("PosQuantity", 0M))
                            {
                                cNewQuantity = oPPSOrderPos.oStates.get_cProp("State" + sStateField.ToString(), 0M) - rsStatePreAction["State" + sStateField.ToString()].cValue;
								if (cNewQuantity < 0) cNewQuantity = 0;
                                cCurrentQuantity = oPPSOrderPos.oStates.get_cProp("State" + sStateField.ToString(), 0M);
                                if (!mbSetStateQuantity(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), "State" + DataTypeFunctions.gsCStr(sStateField), cNewQuantity, cCurrentQuantity)) return false;
                                // The reduce action is called with lStateID, the state being
                                // reset, not with the field just lowered.
                                if (!mbReduceStateAction(oclientinfo, oPPSOrder, oPPSOrderPos, lStateID, cNewQuantity, cCurrentQuantity)) return false;
                                //Wenn der Auftrag zurück auf rückgemeldet gesetzt wird, dann muss auch das Lagerabgangsdatum entfernt werden.
                                if (lStateID == 5 && sStateField == 4) //wenn der Status Rückgemeldet herabgesetzt wird, muss der Lagerabgang gelöscht werden
                                {
                                    // Stock movements are deleted only when the order's
                                    // IsManualRemoving is 0, and the position is then marked
                                    // IsUpdated.
                                    if (oPPSOrder.oMember.get_lProp("IsManualRemoving", 0) == 0) //wenn nicht manuell abgebucht werden darf
                                    {
                                        if (!PPSOrderConfirmStockFunctions.gbDeleteMovements(oclientinfo, oPPSOrder.lPPSOrderID, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0)))
                                            return false;
                                        oPPSOrderPos.oMember.set_Prop("IsUpdated", true);
                                    }
                                }
                            }
                        }
                    }
                    rsStatePreAction.MoveNext();
                }

				decimal cAbsQuantityChange;
                //Natachfolgenden Status herrechnen
                if (lStateID - 1 > 0)
                {
                    // cAbsQuantityChange is the stored value of the state below lStateID, falling
                    // back a further level when that value is zero or less. For lStateID 4, State3
                    // 8 gives 8, and State3 0 gives State2. For lStateID 1 it is State1.
                    cAbsQuantityChange = DataMethods.gcGetDBValue(oclientinfo, "State" + DataTypeFunctions.gsCStr(lStateID - 1), "tdPPSOrderPosStates", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (cAbsQuantityChange <= 0) cAbsQuantityChange = DataMethods.gcGetDBValue(oclientinfo, "State" + DataTypeFunctions.gsCStr(lStateID - 2), "tdPPSOrderPosStates", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                }
                else cAbsQuantityChange = DataMethods.gcGetDBValue(oclientinfo, "State1", "tdPPSOrderPosStates", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                #region Reset Action
                //ChangePlanningNotConfirmedPos
                if (rsStateAction["ChangePlanningNotConfirmedPos"].lValue != 0)
                {
                    // With UsePlanningNotConfirmed -1, a positive flag clears the not-confirmed
                    // product planning. A negative flag passes cAbsQuantityChange minus the
                    // unconfirmed PlanningType 6 sum, so target 8 with 5 already planned passes 3.
                    int lFormID = DataMethods.glGetDBValue(oclientinfo, "PPSOrderConfigID", "tdPPSOrders", "PPSOrderID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0).ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (PPSOrderFunctions.glGetPPSProperty(oclientinfo, "UsePlanningNotConfirmed", 0, lFormID) == -1)
                    {
						//Produkte / Bauteile Planung gemäß der neuen Menge anpassen (Erhöhen)
						if (rsStateAction["ChangePlanningNotConfirmedPos"].lValue > 0)
						{
							if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent || oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
							{
								if (!PPSOrderProductPlannungFunctions.gbOrdePosClearProductPlanning(oclientinfo, oPPSOrderPos, false)) return false;
							}
						}
						else if (rsStateAction["ChangePlanningNotConfirmedPos"].lValue < 0)
						{
							if (oPPSOrderPos.oMember.get_dtProp("DeliveryDate", DataTypeFunctions.dtNull) == DataTypeFunctions.dtNull) oPPSOrderPos.oMember.set_Prop("DeliveryDate", DataMethods.gdtGetDBValue(oclientinfo, "EndDate", "tsTempPPSScheduling", "UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser) + " And PPSOrderID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0).ToString() + " and PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString(), System.DateTime.Today, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
							if (oPPSOrderPos.oMember.get_dtProp("DeliveryDate", DataTypeFunctions.dtNull) == DataTypeFunctions.dtNull) oPPSOrderPos.oMember.set_Prop("DeliveryDate", DateTime.Today);
							if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent || oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
							{
								cStateSum = DataMethods.gcGetDBValue(oclientinfo, "SUM(Quantity)", "tdProductPlanning", "PlanningType=6 AND MainPosID=" + oPPSOrder.lPPSOrderID.ToString() + " AND OrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString() + " AND IsConfirmed=0", 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
								if (!PPSOrderProductPlannungFunctions.gbOrderPosChangeProductPlanning(oclientinfo, oPPSOrderPos, cAbsQuantityChange - cStateSum, false)) return false;
							}
						}
                    }
                }
				//ChangeProductPlanningPos
				if (rsStateAction["ChangeProductPlanningPos"].lValue > 0)
				{
					//Produkte / Bauteile Planung gemäß der neuen Menge anpassen (Erhöhen)
					if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent || oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
					{
						// A positive ChangeProductPlanningPos clears the product planning, passing
						// true.
						if (!PPSOrderProductPlannungFunctions.gbOrdePosClearProductPlanning(oclientinfo, oPPSOrderPos, true)) return false;
					}
				}
				else if (rsStateAction["ChangeProductPlanningPos"].lValue < 0)
				{
					//Liefer Termin
					if (oPPSOrderPos.oMember.get_dtProp("DeliveryDate", DataTypeFunctions.dtNull) == DataTypeFunctions.dtNull) oPPSOrderPos.oMember.set_Prop("DeliveryDate", DataMethods.gdtGetDBValue(oclientinfo, "EndDate", "tsTempPPSScheduling", "UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser) + " And PPSOrderID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0).ToString() + " and PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString(), System.DateTime.Today, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));

					if (oPPSOrderPos.oMember.get_dtProp("DeliveryDate", DataTypeFunctions.dtNull) == DataTypeFunctions.dtNull) oPPSOrderPos.oMember.set_Prop("DeliveryDate", DateTime.Today);
					//Produkte / Bauteile Planung gemäß der neuen Menge anpassen (Erhöhen)
					if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent || oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
					{
						// A negative flag passes cAbsQuantityChange minus the existing
						// PlanningType 6 sum after converting that sum from PosUnit into the
						// target unit, so 8 minus 5 passes 3.
						decimal cBaseQuantity = 0;
						cStateSum = DataMethods.gcGetDBValue(oclientinfo, "SUM(Quantity)", "tdProductPlanning", "PlanningType=6 AND OrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oclientinfo, cStateSum, oPPSOrderPos.oMember.get_sProp("PosUnit",""), oPPSOrderPos.oMember.get_lProp("ReferenceKeyID",0), ref cBaseQuantity);
						cAbsQuantityChange -= cBaseQuantity;
						if (!PPSOrderProductPlannungFunctions.gbOrderPosChangeProductPlanning(oclientinfo, oPPSOrderPos, cAbsQuantityChange, true)) return false;
					}
				}
				// A nonzero ChangeStockPos deletes the position's confirmation entries and its
				// reservation assignments.
				if (rsStateAction["ChangeStockPos"].lValue != 0)
                {
                    int lOrderID = oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0);
                    int lPosID = oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0);
                    if (!PPSOrderConfirmFunctions.gbDeletePPSOrderConfirmEntries(oclientinfo, lOrderID, lPosID)) return false;
                    #region Reservierungen löschen
                        if (!PPSOrderPosReservationFunctions.gbDeleteReservationAssignments(oclientinfo, oPPSOrder, oPPSOrderPos)) return false;
                    #endregion Reservierungen löschen                        
                }
                // A nonzero ResetResources deletes the position's allocation plan.
                if (rsStateAction["ResetResources"].lValue != 0)
                {
                    //Mes Reset
                    if (!PPSOrderScheduleFunctions.gbDeleteAllocationPlan(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0))) return false;
                }
                // Resetting state 4 sets IsSetAllocationToEnd back to 0 in memory and in the
                // table, undoing the -1 written by mbSetStateAction.
                if (lStateID == 4)
                {
					oPPSOrderPos.oMember.set_Prop("IsSetAllocationToEnd",0);
                    DataMethods2.glDBUpdate(oclientinfo, "tdPPSOrderPositions", "IsSetAllocationToEnd=0", "PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString()) ;
                }
                #endregion Reset Action

				return true;
			}
			catch (Exception e)
			{
				oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei Einfügen des Positionsstatus (Action):")+e.Message);
				return false;
			}
		}
		
		/// <summary>
		/// Applies the side effects of lowering state lStateID from cCurrentQuantity to cQuantity.
		/// cAbsQuantityChange is the positive amount removed (10 to 6 gives 4), and it drives both
		/// the product planning change and the work plan reduction.
		/// </summary>
		private static bool mbReduceStateAction(ClientInfo oclientinfo, PPSOrder oPPSOrder, PPSOrderPos oPPSOrderPos, int lStateID, decimal cQuantity , decimal cCurrentQuantity)
		{
			try
			{
				decimal cAbsQuantityChange = cCurrentQuantity - cQuantity;
				Recordset rsStateAction = DataMethods.grsGetDBRecordsetCache(oclientinfo, "*", "tdPPSStateActions", "StateID="+lStateID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (rsStateAction["ChangeProductPlanningPos"].lValue != 0)
				{
					if (oPPSOrderPos.oMember.get_dtProp("DeliveryDate",DataTypeFunctions.dtNull) == DataTypeFunctions.dtNull) oPPSOrderPos.oMember.set_Prop("DeliveryDate", DataMethods.gdtGetDBValue(oclientinfo, "EndDate", "tsTempPPSScheduling", "UserInitials="+DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser)+" And PPSOrderID="+oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0).ToString()+" and PPSOrderPosID="+oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString(), System.DateTime.Today, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));
					if (oPPSOrderPos.oMember.get_dtProp("DeliveryDate",DataTypeFunctions.dtNull) == DataTypeFunctions.dtNull) oPPSOrderPos.oMember.set_Prop("DeliveryDate", DateTime.Today);
					//Produkte / Bauteile Planung gemäß der neuen Menge anpassen (Erhöhen)
					if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent || oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct)
					{
						// Planning moves by the flag times -1 times the amount, so flag 1 with
						// amount 4 passes -4.
						if (!PPSOrderProductPlannungFunctions.gbOrderPosChangeProductPlanning(oclientinfo, oPPSOrderPos, rsStateAction["ChangeProductPlanningPos"].lValue * -1 * cAbsQuantityChange , true)) return false;
                    }
                }
				// For work process positions, work plan entries are taken back starting from the
				// newest journal rows that have State2 above zero.
				if (rsStateAction["ChangeProductPlanningOrder"].lValue != 0)
				{
					//Arbeitsplan reduzieren
					if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
					{
						decimal cQuantity2Change;
						decimal cPosAbsQuantityChange;
						Recordset rsSearchJournalStates;
						int lSelectedJournalPosID;
						lSelectedJournalPosID = 0;
						cQuantity2Change = cAbsQuantityChange;
						cPosAbsQuantityChange = cQuantity2Change;
						rsSearchJournalStates = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdPPSJournalOrderPosStates", "PPSOrderPosID="+oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString()+" and State2 > 0", "", "PPSJournalPosID desc", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
						// A row whose State2 fits into the remaining amount is consumed whole, and
						// its work plan is reduced with true. A larger row leaves the remainder
						// unchanged and sets cPosAbsQuantityChange to that row's State2 minus the
						// remainder. Example: amount 5 over rows of 3 and 4 consumes the 3,
						// leaving 2, and the row of 4 then sets cPosAbsQuantityChange to 2.
						while (!(rsSearchJournalStates.EOF))
						{
							lSelectedJournalPosID = rsSearchJournalStates["PPSJournalPosID"].lValue;
							if (cQuantity2Change >= rsSearchJournalStates["State2"].cValue)
							{
								cQuantity2Change -= rsSearchJournalStates["State2"].cValue;
								if (!PPSOrderWorkPlanFunctions.gbReduceWorkplan(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), lSelectedJournalPosID, true)) return false;
							}
							else cPosAbsQuantityChange = rsSearchJournalStates["State2"].cValue - cQuantity2Change;
							rsSearchJournalStates.MoveNext();
						}
						// A remaining amount creates scheduling entries for cPosAbsQuantityChange
						// and partly reduces, with false, the work plan of the last visited
						// journal row; in the example above that is 2 on the row of 4. With no
						// matching rows, the full amount is scheduled and journal position 0 is
						// passed.
						if (cQuantity2Change > 0)
						{
							if (!PPSOrderScheduleFunctions.gbCreatePPSOrderSchedulingEntries(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0), cPosAbsQuantityChange, 0, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0))) return false;
							if (!PPSOrderWorkPlanFunctions.gbReduceWorkplan(oclientinfo, oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0), lSelectedJournalPosID, false)) return false;
						}
					}
				}
				return true;
			}
			catch (Exception e)
			{
				oclientinfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei Einfügen des Positionsstatus (Action):")+e.Message);
				return false;
			}
		}
	}
}
