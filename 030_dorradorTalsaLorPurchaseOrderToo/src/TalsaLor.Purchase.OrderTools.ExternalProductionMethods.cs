/*
 * Creates, books and removes external production orders (tdExternalProductionOrders with positions
 * in tdExternalProductionOrderPos) that belong to purchase order positions.
 * gbCreateExternalProductionOrder passes each variant of a purchase position to
 * mbCreateExternalProductionOrder. That method inserts or updates the order header, then fills the
 * positions either from an exploded component list or from a production or PPS order, and keeps
 * matching planning rows (PlanningType 5) in tdProductPlanning. glSaveStock books every position
 * with a pending EditQuantity into a stock session inside a transaction, clears the pending
 * amounts and can create a goods issue slip; gbDeleteExternalProductionOrder undoes the sessions
 * linked in tdExternalProductionOrderSessions. glRemoveMovement and glSaveStock also write PPS
 * journal and cost rows, sharing one journal ID per PPS order through oClientInfo's session cache;
 * errors go to sErrMsg or to oClientInfo.oErrors depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Eval;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.Sys.Data.PublicEnums;


namespace dorrador.TalsaLor.Purchase.OrderTools
{
	/// <summary>
	/// Holds only static methods and no fields, so all shared state lives in the database and in
	/// the ClientInfo passed to every call (its error list, session cache, booking date and data
	/// connection).
	/// </summary>
	public class ExternalProductionMethods
	{
		/// <summary>
		/// Creates or refreshes the external order for one purchase position. A position with
		/// variant rows gets one call of mbCreateExternalProductionOrder per variant, passing that
		/// variant's VariantID and BaseQuantity; a position without variants gets a single call
		/// with VariantID 0 and the position's own BaseQuantity. The method opens no transaction,
		/// so when a later variant fails, the rows already written for earlier variants stay in
		/// place.
		/// </summary>
		public static Boolean gbCreateExternalProductionOrder(ClientInfo oClientInfo, TalsaLor.Purchase.Orders.PurchaseOrder oPurchaseOrder, TalsaLor.Purchase.Orders.PurchaseOrderPos oPurchasePos, ref string sErrMsg)
		{
			Boolean B;
			
			B = true;

			// The variant count decides the key: mbCreateExternalProductionOrder looks up the
			// header by purchase order, purchase position and VariantID, so each variant gets its
			// own external order and the no-variant case uses VariantID 0.
			if (oPurchasePos.Variants.Count() > 0)
			{
				foreach (TalsaLor.Purchase.Orders.PurchaseOrderPosVar oVariant in oPurchasePos.Variants)
				{
					// Each variant supplies its own BaseQuantity, which becomes the quantity the
					// component list or PPS tree is exploded for.
					B = mbCreateExternalProductionOrder(oClientInfo, oPurchaseOrder, oPurchasePos, oVariant.oMember.get_lProp("VariantID", 0), oVariant.oMember.get_cProp("BaseQuantity", decimal.Zero), ref sErrMsg);

					// Stops at the first failing variant. sErrMsg is filled only by some failures
					// (for example a missing released component list); others leave their text in
					// oClientInfo.oErrors instead.
					if (!B)
						return false;
				};
			}
			else
				B = mbCreateExternalProductionOrder(oClientInfo, oPurchaseOrder, oPurchasePos, 0, oPurchasePos.oMember.get_cProp("BaseQuantity", decimal.Zero), ref sErrMsg);



			return B;
		}

		/// <summary>
		/// Undoes the stock bookings of an external order and, when lSessionID is 0, deletes the
		/// order with its positions, planning rows and journalled PPS cost rows. When lSessionID is
		/// greater than 0, only that one linked session is reversed and the order itself is kept.
		/// With bResetStock false, any linked session at all blocks the call before anything
		/// changes, so reversing a single session needs bResetStock true. The method opens no
		/// transaction itself, so a failure part way through leaves the sessions that were already
		/// processed removed.
		/// </summary>
		public static bool gbDeleteExternalProductionOrder(ClientInfo oClientInfo, int lOrderID, bool bResetStock, ref string sErrMsg, int lSessionID)
		{

			TalsaLor.Stock.StockMain.StockSession oSession;
			Recordset rsExternalOrders;
			int lPosID;
			String sReferenceEntity;
			decimal cBaseQuantity;

			// Starts at zero once, before the loop, and afterwards serves only as the ref target
			// of each unit conversion.
			cBaseQuantity = 0;
			if (!bResetStock)
			{
				// The existence test covers every session of the order, not only lSessionID, and
				// returns false with the message in sErrMsg.
				if (DataMethods.gbDBExists(oClientInfo, "StockSessionID", "tdExternalProductionOrderSessions", "OrderID=" + lOrderID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceDefault))
				{
					sErrMsg = Dictionary.gsTranslate(oClientInfo, "Der Fremdfertigungsauftrag kann nicht gelöscht werden, da bereits Beistellungen gebucht wurden.");
					return false;
				}
			}

			// Each row here is a link between the order and one stock session, as written by
			// glSaveStock when it is called without bChange.
			if (lSessionID > 0)
				rsExternalOrders = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrderSessions", "OrderID=" + lOrderID.ToString() + " AND StockSessionID=" + lSessionID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			else
				rsExternalOrders = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrderSessions", "OrderID=" + lOrderID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			// For each linked session: load it, take back the quantities of its tagged positions,
			// remove the session itself and then delete the link row.
			while (!rsExternalOrders.EOF)
			{
				oSession = new TalsaLor.Stock.StockMain.StockSession();
				oSession.bLoad(oClientInfo, rsExternalOrders.get_Item("StockSessionID").lValue);
				foreach (TalsaLor.Stock.StockMain.StockSessionPos oPos in oSession.oSessionPositions)
				{
					// ReferenceInfo holds the external order position ID that glSaveStock stores
					// on every stock position it books, together with the ReferenceEntity tag
					// tested below.
					lPosID = oPos.oProperties.get_lProp("ReferenceInfo", 0);
					sReferenceEntity = oPos.oProperties.get_sProp("ReferenceEntity", "");
					decimal cQuantity;

					// Only positions tagged by glSaveStock are reversed. Other positions in the
					// same session change no counters, but they are still removed together with
					// the whole session further down.
					if (sReferenceEntity == "ExternalProductionOrderPos")
					{
						cQuantity = oPos.oProperties.get_cProp("Quantity", decimal.Zero);

						// The result of the conversion is not checked; cBaseQuantity receives the
						// converted amount used in the DeliveryQuantity update.
						TalsaLor.Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oClientInfo, cQuantity,
								oPos.oProperties.get_sProp("Unit", ""), oPos.oProperties.get_lProp("ProductID", 0), ref cBaseQuantity);

						// Each value is wrapped in parentheses so that a negative amount still
						// gives valid SQL, for example "DeliveryQuantity=DeliveryQuantity-(-2)"
						// instead of a double minus.
						String sUpdateExp = "DeliveryQuantity=DeliveryQuantity-(" + DataTypeFunctions.Str(cBaseQuantity) + "),DeliveryBaseQuantity=DeliveryBaseQuantity-(" + DataTypeFunctions.Str(cQuantity) + ")";
						// For movement type 16, glSaveStock also raised StockOutBaseQuantity, so
						// that amount is taken back here; isnull makes a NULL column count as 0.
						if (oPos.oProperties.get_lProp("MovementType", 0) == 16)
							sUpdateExp += ",StockOutBaseQuantity=isnull(StockOutBaseQuantity,0)-" + DataTypeFunctions.Str(cQuantity);

						DataMethods2.glDBUpdate(oClientInfo, "tdExternalProductionOrderPos",
									sUpdateExp,
										"OrderPosID=" + lPosID.ToString());

						// Movement type 16 bookings lowered or deleted the PlanningType 5 demand
						// row in glSaveStock, so undoing them has to restore that demand.
						if (oPos.oProperties.get_lProp("MovementType", 0) == 16)
						{
							int lPlanningID;

							// Looks up the single planning row of type 5 for this external
							// position; 0 means none exists.
							lPlanningID = DataMethods.glGetDBValue(oClientInfo, "PlanningID", "tdProductPlanning", "OrderPosID=" + lPosID.ToString() + " and PlanningType=5", 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
							String sSql;
							// The row is gone when glSaveStock reduced it to zero or below and
							// deleted it. It is then rebuilt from the purchase order (division,
							// delivery date, project) and the external position (product,
							// variant), using the quantity being reversed.
							if (lPlanningID == 0)
							{
								Recordset rs, rs1;
								// Joins the external position to its header to reach
								// PurchaseOrderPosID, ProductID and VariantID; if either lookup
								// finds no row, no planning row is recreated.
								rs1 = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrderPos inner join tdExternalProductionOrders on tdExternalProductionOrders.OrderID = tdExternalProductionOrderPos.OrderID", "OrderPosID=" + lPosID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
								if (!rs1.EOF)
								{
									rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPurchaseOrders  inner join tdPurchaseOrderPos on tdPurchaseOrders.OrderID = tdPurchaseOrderPos.OrderID", "OrderPosID=" + rs1.get_Item("PurchaseOrderPosID").lValue.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
									if (!rs.EOF)
									{

										// The new PlanningID comes from the record ID generator;
										// MainPosID is written as 0.
										lPlanningID = RecordID.glGetNextRecordID(oClientInfo, "tdProductPlanning");
										sSql = "INSERT INTO tdProductPlanning(PlanningID,OrderPosID,PlanningType,"
												+ "DivisionNr,ProductID,DeliveryDate,Quantity,MainPosID,VariantID,ProjectID)"
												+ "VALUES(" + lPlanningID.ToString() + ","
												+ lPosID.ToString() + ",5,"
												+ rs.get_Item("DivisionNr").lValue.ToString() + ","
												+ rs1.get_Item("ProductID").lValue.ToString() + ","
												+ DataTools.gsDate2Sql(rs.get_Item("DeliveryDate").dtValue) + ","
												+ DataTypeFunctions.Str(cQuantity) + ",0,"
												+ rs1.get_Item("VariantID").lValue.ToString() + ","
												+ rs.get_Item("ProjectID").lValue.ToString() + ")";
										DataMethods2.glDBExecute(oClientInfo, sSql);
									}
								}
							}
							else
							{
								// An existing planning row gets the reversed quantity added back,
								// for example 3 + 2 = 5.
								sSql = "Quantity=Quantity + " + DataTypeFunctions.Str(cQuantity);
								DataMethods2.glDBUpdate(oClientInfo, "tdProductPlanning",
										sSql,
										"PlanningID=" + lPlanningID.ToString());


								// Deletes the row only if the result is negative; a row that ends
								// at exactly 0 stays.
								DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", "Quantity<0 and PlanningID=" + lPlanningID.ToString());
							}


						}

					}
				}
				// Removal uses a fresh StockSession object and only needs the session ID, not the
				// instance loaded above.
				oSession = new TalsaLor.Stock.StockMain.StockSession();
				if (!oSession.bRemoveSessionDirect(oClientInfo, rsExternalOrders.get_Item("StockSessionID").lValue))
				{
					// Prefers the error text the stock layer left in oClientInfo.oErrors and falls
					// back to a generic translated message only when that text is empty.
					sErrMsg = oClientInfo.oErrors.sErrText();
					if (sErrMsg.bIsNullOrEmpty())
						sErrMsg = Dictionary.gsTranslate(oClientInfo, "Fehler beim Löschen der Lagerbuchung");
					return false;
				}

				// Deleting the link row for each session means a later call no longer finds a
				// session that was already reversed.
				DataMethods2.glDBDelete(oClientInfo, "tdExternalProductionOrderSessions", "OrderID=" + lOrderID.ToString() + " AND StockSessionID=" + rsExternalOrders.get_Item("StockSessionID").lValue.ToString());
				rsExternalOrders.MoveNext();
			}

			// Only a full delete (lSessionID 0) removes the order's data; a single-session undo
			// ends after the loop.
			if (lSessionID == 0)
			{
				String sWhere;

				sWhere = "OrderID=" + lOrderID.ToString();

				rsExternalOrders = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrderPos", sWhere, "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
				while (!rsExternalOrders.EOF)
				{
					int lPlanningID;

					// One PlanningID of type 5 is looked up per position, and that row is deleted.
					lPlanningID = DataMethods.glGetDBValue(oClientInfo, "PlanningID", "tdProductPlanning", "OrderPosID=" + rsExternalOrders.get_Item("OrderPosID").lValue.ToString() + " and PlanningType=5", 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);

					if (lPlanningID != 0)
						DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", "PlanningID=" + lPlanningID.ToString());

					rsExternalOrders.MoveNext();
				}

				// Removes only the journalled cost rows (PPSJournalID > 0) that
				// mbInsertPPSCostInformation wrote for the order's PPS positions; planned rows
				// with PPSJournalID 0 are kept. This must run before the positions are deleted,
				// because the subquery reads tdExternalProductionOrderPos.
				sWhere = "PPSJournalID>0 AND PPSOrderPosID IN (SELECT PPSOrderPosID FROM tdExternalProductionOrderPos WHERE OrderID=" + lOrderID.ToString() + ")";
				DataMethods2.glDBDelete(oClientInfo, "tdPPSOrderCalculation", sWhere);

				// Positions go before the header, so no position is left pointing at a deleted
				// OrderID.
				DataMethods2.glDBDelete(oClientInfo, "tdExternalProductionOrderPos", "OrderID=" + lOrderID.ToString());

				DataMethods2.glDBDelete(oClientInfo, "tdExternalProductionOrders", "OrderID=" + lOrderID.ToString());
			}

			return true;
		}

		/// <summary>
		/// Deletes every external order of purchase order lOrderID whose purchase position is not
		/// in the comma-separated sPosIDs; an empty sPosIDs deletes them all. Each order goes
		/// through gbDeleteExternalProductionOrder with bResetStock false, so an order with booked
		/// sessions stops the loop with its message in sErrMsg, while the orders deleted before it
		/// stay deleted.
		/// </summary>
		public static bool gbDeletePurchaseOrderPositions(ClientInfo oClientInfo, int lOrderID, String sPosIDs, ref string sErrMsg)
		{
			Recordset rsExternalOrders;
			String sWhere;
			sWhere = "PurchaseOrderID=" + lOrderID.ToString();
			if (sPosIDs.bIsNotNullOrEmpty())
			{
				List<string> lstPosIDs = new List<string>();
				// Each ID is parsed and rewritten as an integer. For example, sPosIDs " 12, 15"
				// with lOrderID 7 gives "PurchaseOrderID=7 AND PurchaseOrderPosID NOT IN (12,15)
				// ".
				foreach (string sPosID in sPosIDs.Split(','))
				{
					int lPosID;
					// Any entry that is not an integer returns false before anything is deleted,
					// and sErrMsg is left unchanged. A trailing comma such as "12," yields an
					// empty entry and fails in the same way.
					if (!int.TryParse(sPosID.Trim(), out lPosID))
						return false;
					lstPosIDs.Add(lPosID.ToString());
				}
				sWhere += " AND PurchaseOrderPosID NOT IN (" + string.Join(",", lstPosIDs) + ") ";
			}

			rsExternalOrders = DataMethods.grsGetDBRecordset(oClientInfo, "OrderID", "tdExternalProductionOrders", sWhere, "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			while (!rsExternalOrders.EOF)
			{

				if (!ExternalProductionMethods.gbDeleteExternalProductionOrder(oClientInfo, rsExternalOrders.get_Item("OrderID").lValue, false, ref sErrMsg, 0))
					return false;
				rsExternalOrders.MoveNext();
			}

			return true;
		}



		/// <summary>
		/// Books pending quantities as a normal providing booking (bChange false).
		/// </summary>
		public static int glSaveStock(ClientInfo oClientInfo, int lOrderID)
		{
			return glSaveStock(oClientInfo, lOrderID, false);
		}

		/// <summary>
		/// Books every position of the external order with EditQuantity &gt; 0 into one stock
		/// session inside a transaction and returns the session ID, or 0 with the reason in
		/// oClientInfo.oErrors. Without bChange, each call creates a new session using the
		/// positions' movement types, links it in tdExternalProductionOrderSessions and raises the
		/// delivery counters. With bChange, every position is booked as movement type 16 into the
		/// session stored in the header's StockRemoveSessionID (created on first use), raises
		/// StockOutBaseQuantity and writes PPS journal rows. Afterwards the pending quantities are
		/// reset to 0.
		/// </summary>
		public static int glSaveStock(ClientInfo oClientInfo, int lOrderID, Boolean bChange)
		{
			Recordset rsPos, rsExternal;
			String sWhere;
			int lSessionID = 0;
			TalsaLor.Stock.StockMain.StockSession oSession;
			TalsaLor.Stock.StockMain.StockSessionPos oPos;
			Boolean bSaveSession,bVariant;
			String sSql;
			int lMovementType;
			
			// One parameter set serves every parameterised query in the method; the parameters are
			// added as their values become known.
			QueryParams qp = new QueryParams();
			qp.AddParam("OrderID", lOrderID);

			rsExternal = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdExternalProductionOrders", "OrderID=@OrderID", qp, "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			// Fails before any transaction is opened, so nothing has to be rolled back.
			if (rsExternal.EOF)
			{
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der Auftragswerte"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);

				return 0;
			}

			sWhere = "OrderID=" + lOrderID.ToString() + " AND EditQuantity>0";

			// Only positions with a pending EditQuantity are booked; if none exist, an error is
			// added and 0 is returned, still before the transaction.
			rsPos = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdExternalProductionOrderPos", "OrderID=@OrderID AND EditQuantity>0", qp, "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			if (rsPos.EOF)
			{
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Keine zu buchenden Beistellartikel vorhanden"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);

				return 0;
			}

			// The transaction starts only after both reads have succeeded. The failure paths
			// during session creation, in the booking loop and in slip creation roll it back
			// before returning 0.
			if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo))
			{
				oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Öffnen der Transaktion"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);

				return 0;
			}



			// With bChange, the header's StockRemoveSessionID is reused, so repeated removal
			// bookings collect in one session; 0 means none exists yet and one is created below.
			if (bChange)
				lSessionID = rsExternal.get_Item("StockRemoveSessionID").lValue;


			oSession = new TalsaLor.Stock.StockMain.StockSession();
			if (lSessionID == 0)
			{

				// SessionID 0 marks a new session; after bCreateSessionDirect succeeds, the
				// assigned ID is read back from the same property.
				oSession.oProperties.set_Prop("SessionID", lSessionID);

				if (bChange)
					oSession.oProperties.set_Prop("SessionDesc", Dictionary.gsTranslate(oClientInfo, "Ausbuchen Fremdfertigungsbeleg ") + " " + rsExternal.get_Item("OrderNumber").sValue + " " + rsExternal.get_Item("OrderDate").dtValue.ToString());
				else
					oSession.oProperties.set_Prop("SessionDesc", Dictionary.gsTranslate(oClientInfo, "Beistellbeleg") + " " + rsExternal.get_Item("OrderNumber").sValue + " " + rsExternal.get_Item("OrderDate").dtValue.ToString());


				oSession.oProperties.set_Prop("EditDate", oClientInfo.oClientProperties.dtBookingDate);
				oSession.oProperties.set_Prop("MovementDate", oClientInfo.oClientProperties.dtBookingDate);
				oSession.oProperties.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
				oSession.oProperties.set_Prop("DivisionNr", rsExternal.get_Item("DivisionNr").lValue);

				// Without bChange, the session's movement type comes from the first pending
				// position (rsPos has not moved yet), while each stock position below still
				// carries its own type.
				if (bChange)
					oSession.oProperties.set_Prop("MovementType", 16); 	// Ausbuchung
				else
					oSession.oProperties.set_Prop("MovementType", rsPos.get_Item("MovementTypeID").lValue);
				oSession.oProperties.set_Prop("ProcessMode", 0);
				oSession.oProperties.set_Prop("ReadOnly", PublicConstants.ciTrue);
				if (oSession.bCreateSessionDirect(oClientInfo))
				{
					lSessionID = oSession.oProperties.get_lProp("SessionID", 0);
					qp.AddParam("SessionID", lSessionID);
					// A normal booking adds a link row, which gbDeleteExternalProductionOrder
					// later reads. A bChange booking stores the ID on the header instead, so the
					// next bChange call reuses it; sessions stored only there are not reversed by
					// gbDeleteExternalProductionOrder.
					if (!bChange)
					{
						sSql = "INSERT tdExternalProductionOrderSessions(OrderID,StockSessionID) Values(@OrderID,@SessionID)";
						DataMethods2.glDBExecutePQ(oClientInfo, sSql, qp);
					}
					else
					{
						DataMethods2.glDBUpdatePQ(oClientInfo, "tdExternalProductionOrders", "StockRemoveSessionID=@SessionID", "OrderID=@OrderID", qp);
					}
				}
				else
				{
					// Session creation failed: adds an error, rolls back and returns 0.
					oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen der Lagersitzung"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
					oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
					return 0;
				}
			}
			else
			{
				// Positions are appended to the existing session loaded here.
				oSession.bLoad(oClientInfo, lSessionID);
			}

			qp.AddParam("SessionID", lSessionID);

			while (!rsPos.EOF)
			{

				// bChange overrides every position's own movement type with 16.
				lMovementType = rsPos.get_Item("MovementTypeID").lValue;
				if (bChange)
					lMovementType = 16;

				oPos = new TalsaLor.Stock.StockMain.StockSessionPos();

				oPos.oProperties.set_Prop("SessionID", lSessionID);
				oPos.oProperties.set_Prop("ProductID", rsPos.get_Item("ProductID").lValue);
				// Quantity is the pending EditQuantity in the position's own Unit; the base-unit
				// amount EditBaseQuantity is used only for the counters below.
				oPos.oProperties.set_Prop("Quantity", rsPos.get_Item("EditQuantity").cValue);
				oPos.oProperties.set_Prop("Unit", rsPos.get_Item("Unit").sValue);
				oPos.oProperties.set_Prop("EditDate", oClientInfo.oClientProperties.dtBookingDate);
				oPos.oProperties.set_Prop("MovementDate", oClientInfo.oClientProperties.dtBookingDate);
				// This reference pair is what gbDeleteExternalProductionOrder and the valuation
				// price query below use to find stock positions belonging to an external order
				// position.
				oPos.oProperties.set_Prop("ReferenceInfo", rsPos.get_Item("OrderPosID").lValue);
				oPos.oProperties.set_Prop("ReferenceEntity", "ExternalProductionOrderPos");

				oPos.oProperties.set_Prop("PosState", 0);
				oPos.oProperties.set_Prop("MovementType", lMovementType);

				// With bChange, stock leaves the position's TargetWarehouseID, which creation
				// fills from the supplier's DefaultWarehouse, and no target is set. Otherwise it
				// moves from WarehouseID to TargetWarehouseID.
				if (bChange)
					oPos.oProperties.set_Prop("SourceWarehouseID", rsPos.get_Item("TargetWarehouseID").sValue);
				else
				{
					oPos.oProperties.set_Prop("SourceWarehouseID", rsPos.get_Item("WarehouseID").sValue);
					oPos.oProperties.set_Prop("TargetWarehouseID", rsPos.get_Item("TargetWarehouseID").sValue);
				}


				qp.AddParam("ProductID", rsPos.get_Item("ProductID").lValue);
				// Variant XML is attached only when the product has rows in tdProductDimensions;
				// msGetStockVariantXml is asked for the Configs part only.
				bVariant = DataMethods.gbDBExistsPQ(oClientInfo, "DimensionID", "tdProductDimensions", "ProductID=@ProductID", qp, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
				if (bVariant)
					oPos.oProperties.set_Prop("ProductInfo", msGetStockVariantXml(oClientInfo, rsPos, true));

				// Clearing the errors lets the failure check at the end of the loop tell whether
				// the save added its own message.
				oClientInfo.oErrors.bClear();

				// The save result is checked only at the end of the loop body. The bookkeeping
				// below runs whenever a PosID was assigned, and a failed save then rolls all of it
				// back with the transaction.
				bSaveSession = oPos.bSavePositionDirect(oClientInfo, lSessionID, TalsaLor.Stock.StockMovement.PublicEnums.wfEnumStockProcessModes.wfsProcessAll);

				if (oPos.oProperties.get_lProp("PosID", 0) != 0)
				{

					string sUpdateExp = "";
					qp.AddParam("SessionPosID", oPos.oProperties.get_lProp("PosID", 0));
					qp.AddParam("OrderPosID", rsPos.get_Item("OrderPosID").lValue);
					qp.AddParam("EditBaseQuantity", rsPos.get_Item("EditBaseQuantity").cValue);
					if (bChange)
					{
						// bChange books removal, so only StockOutBaseQuantity grows, for example
						// NULL + 4 = 4 through isnull.
						sUpdateExp = "StockOutBaseQuantity=isnull(StockOutBaseQuantity,0)+@EditBaseQuantity";
						DataMethods2.glDBUpdatePQ(oClientInfo, "tdExternalProductionOrderPos", sUpdateExp, "OrderPosID=@OrderPosID", qp);

						// Positions linked to a PPS order position also get a PPS journal entry
						// and a cost row for the removed stock.
						if (rsPos.get_Item("PPSOrderPosID").lValue > 0)
						{
							qp.AddParam("PPSOrderPosID", rsPos.get_Item("PPSOrderPosID").lValue);
							int lPPSJournalID, lPPSOrderID;
							lPPSOrderID = DataMethods.glGetDBValuePQ(oClientInfo, "PPSOrderID", "tdPPSOrderPositions", "PPSOrderPosID=@PPSOrderPosID", qp, 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
							// The journal ID is cached per PPS order in the session cache under
							// "CurrentJournal_<PPSOrderID>". The first booking creates a
							// tdPPSJournalOrderStates row with State4 -1 and caches its ID, so
							// later bookings in the same client session, including those from
							// glRemoveMovement, share that journal.
							lPPSJournalID = oClientInfo.oSessionCache.glGetValue("PPS", "CurrentJournal_" + lPPSOrderID.ToString(), "JournalID", 0);
							if (lPPSJournalID == 0)
							{
								lPPSJournalID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSJournals");
								DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdPPSJournalOrderStates(PPSJournalID,PPSOrderID,State4,ChangeUser,ChangeDate)" +
																			  "VALUES(" +
																			  lPPSJournalID.ToString() + "," +
																			  lPPSOrderID.ToString() + ",-1," +
																			  oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," +
																			  "GETDATE())");
								oClientInfo.oSessionCache.gbSetValue("PPS", "CurrentJournal_" + lPPSOrderID.ToString(), "JournalID", lPPSJournalID);
							}
							// Price comes from the stock position just saved; the removed quantity
							// is the sum of QuantityRemoved that the stock journal recorded for
							// that position.
							decimal cPrice = DataMethods.gcGetDBValuePQ(oClientInfo, "Price", "tdStockSessionPos", "PosID=@SessionPosID", qp, decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
							decimal cRemovedQuantity = DataMethods.gcGetDBValuePQ(
								oClientInfo, "SUM(QuantityRemoved)", "tdStockJournalMain", "PosID=@SessionPosID",
								qp, decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceDefault);

							int lMainVariantID = TalsaLor.Stock.StockVariants.StockVariant.glGetMainVariantID(oClientInfo, rsPos.get_Item("ProductID").lValue, rsPos.get_Item("VariantID").lValue);

							// Writes a cost row of record type 1 whose cost type is copied from
							// the planned calculation row (PPSJournalID 0) of the PPS position,
							// with the stock price as value and the booked quantity.
							mbInsertPPSCostInformation(oClientInfo, 1, lPPSOrderID, rsPos.get_Item("PPSOrderPosID").lValue, lPPSJournalID,
								DataMethods.glGetDBValuePQ(oClientInfo, "CostTypeID", "tdPPSOrderCalculation", "PPSOrderPosID=@PPSOrderPosID AND PPSJournalID=0", qp, 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault),
								cPrice, oPos.oProperties.get_cProp("Quantity", decimal.Zero), 0, 0);

							// Records the stock movement under the journal with the main variant
							// of the product; BaseQuantity receives the summed QuantityRemoved.
							mbInsertPPSJournalStock(oClientInfo, lPPSJournalID, oPos.oProperties.get_lProp("PosID", 0), lPPSOrderID, rsPos.get_Item("PPSOrderPosID").lValue,
									oPos.oProperties.get_lProp("ProductID", 0), lMainVariantID, oPos.oProperties.get_cProp("Quantity", decimal.Zero),
									oPos.oProperties.get_sProp("Unit", ""), cPrice, cRemovedQuantity);
						}
					}
					else
					{
						qp.AddParam("EditQuantity", rsPos.get_Item("EditQuantity").cValue);
						qp.AddParam("EditBaseQuantity", rsPos.get_Item("EditBaseQuantity").cValue);
						// A normal booking raises both delivery counters, for example
						// DeliveryQuantity 10 + EditQuantity 4 = 14, and DeliveryBaseQuantity by
						// EditBaseQuantity.
						sUpdateExp = "DeliveryQuantity=DeliveryQuantity+@EditQuantity,DeliveryBaseQuantity=DeliveryBaseQuantity+@EditBaseQuantity";

						// A position whose own movement type is 16 also counts as removed stock;
						// gbDeleteExternalProductionOrder subtracts this again for the same
						// movement type.
						if (lMovementType == 16)
						{
							sUpdateExp += ",StockOutBaseQuantity=isnull(StockOutBaseQuantity,0)+@EditBaseQuantity";

						}
						DataMethods2.glDBUpdatePQ(oClientInfo, "tdExternalProductionOrderPos", sUpdateExp, "OrderPosID=@OrderPosID", qp);
					}
					// Zeroing the pending amounts keeps a second call from booking them again,
					// because rsPos only selects EditQuantity > 0.
					DataMethods2.glDBUpdatePQ(oClientInfo, "tdExternalProductionOrderPos",
					        "EditQuantity=0,EditBaseQuantity=0",
					            "OrderPosID=@OrderPosID", qp);
					// Clears the stored variant XML so the next pending quantity starts without
					// the previous selection.
					DataMethods2.gbUpdateMemoPQ(oClientInfo, "tdExternalProductionOrderPos", "ProductInfo", "", "OrderPosID=@OrderPosID", qp);

					// Movement type 16 consumes planned demand: the type 5 row of the position
					// drops by EditBaseQuantity and is deleted at zero or below, for example 5 - 5
					// = 0 removes it.
					if (lMovementType == 16)
					{
						int lPlanningID;
						lPlanningID = DataMethods.glGetDBValuePQ(oClientInfo, "PlanningID", "tdProductPlanning", "OrderPosID=@OrderPosID and PlanningType=5", qp, 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
						qp.AddParam("EditBaseQuantity", rsPos.get_Item("EditBaseQuantity").cValue);
						if (lPlanningID != 0)
						{
							qp.AddParam("PlanningID", lPlanningID);
							sUpdateExp = "Quantity=Quantity-@EditBaseQuantity";
							DataMethods2.glDBUpdatePQ(oClientInfo, "tdProductPlanning", sUpdateExp, "PlanningID=@PlanningID", qp);

							DataMethods2.glDBDeletePQ(oClientInfo, "tdProductPlanning", "Quantity<=0 and PlanningID=@PlanningID", qp);
						}


						// For PPS-linked positions, the PlanningType 6 row keyed by the PPS
						// position ID is reduced and deleted in the same way.
						if (rsPos.get_Item("PPSOrderPosID").lValue > 0)
						{
							qp.AddParam("PPSOrderPosID", rsPos.get_Item("PPSOrderPosID").lValue);
							lPlanningID = DataMethods.glGetDBValuePQ(oClientInfo, "PlanningID", "tdProductPlanning", "OrderPosID=@PPSOrderPosID AND PlanningType=6", qp, 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
							qp.AddParam("PlanningID", lPlanningID);
							if (lPlanningID != 0)
							{
								sUpdateExp = "Quantity=Quantity-@EditBaseQuantity";
								DataMethods2.glDBUpdatePQ(oClientInfo, "tdProductPlanning", sUpdateExp, "PlanningID=@PlanningID", qp);

								DataMethods2.glDBDeletePQ(oClientInfo, "tdProductPlanning", "Quantity<=0 and PlanningID=@PlanningID", qp);
							}
						}
					}
				}

				Recordset rsPrice;

				// Averages the price over every stock position that references this external order
				// position: sum(Quantity*Price)/sum(Quantity). For example, 10 at 2 and 30 at 4
				// give (20 + 120) / 40 = 3.5. The ID is passed as a quoted string value.
				rsPrice = DataMethods.grsGetDBRecordset(oClientInfo, "sum(Quantity *  Price ) as Price, sum(Quantity) as Quantity", "tdStockSessionPos", "ReferenceEntity = 'ExternalProductionOrderPos' and ReferenceInfo=" + DataTools.gsStr2Sql(rsPos.get_Item("OrderPosID").sValue), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);

				// Skips the update when the summed quantity is 0, which also avoids dividing by
				// zero.
				if (rsPrice.get_Item("Quantity").cValue != 0)
				{
					qp.AddParam("ValuationPrice", rsPrice.get_Item("Price").cValue / rsPrice.get_Item("Quantity").cValue);
					DataMethods2.glDBUpdatePQ(oClientInfo, "tdExternalProductionOrderPos",
							"ValuationPrice=@ValuationPrice",
							"OrderPosID=@OrderPosID", qp);
				}


				// Adds a generic message only if the save left no error of its own, then rolls
				// back everything booked so far and returns 0.
				if (!bSaveSession)
				{
					if (oClientInfo.oErrors.lCount() == 0)
						oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler bei Lagerbuchung"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
					oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
					return 0;
				}
				rsPos.MoveNext();
			}

			// Rewinds the pending positions so the goods issue slip can walk them from the first
			// row.
			rsPos.MoveFirst();
			int lOrderID1;
			if (!bChange)
			{
				// A slip is created only for normal bookings and only when the general property
				// External_UseGoodsIssueSlip is set to ciTrue.
				if (Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "External_UseGoodsIssueSlip", 0, 0, 0) == PublicConstants.ciTrue)
				{
					Boolean bError = false;
					// A slip ID of 0 with bError false means nothing was put on a slip, and the
					// booking is still committed; only bError true rolls back.
					lOrderID1 = glCreateGoodsIssueSlip(oClientInfo, lOrderID, rsPos, ref bError);
					qp.AddParam("SlipOrderID", lOrderID1);
					if (lOrderID1 != 0)
						DataMethods2.glDBUpdatePQ(oClientInfo, "tdExternalProductionOrderSessions", "GoodsIssueSlipOrderID=@SlipOrderID", "OrderID=@OrderID and StockSessionID=@SessionID", qp);
					else
						if (bError)
					{
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return 0;
					}
				}
			}

			// A failed commit returns 0 without calling rollback here.
			if (!oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
				return 0;

			return lSessionID;
		}
		/// <summary>
		/// Same as the overload below but discards the bError flag.
		/// </summary>
		public static int glCreateGoodsIssueSlip(ClientInfo oclientinfo, int lOrderID, Recordset rsProducts)
		{
			Boolean error=false;
			return glCreateGoodsIssueSlip(oclientinfo, lOrderID, rsProducts,ref error);
		}
		/// <summary>
		/// Builds and saves a purchase order of type 11 for the supplier of the external order's
		/// purchase order. It adds one product position for each row of rsProducts with
		/// ShowProviding set, starting from the recordset's current row, so callers must rewind it
		/// first. Returns the new order ID, or 0. bError tells a real error from "no row had
		/// ShowProviding". When the final save returns 0, the slip's Message is added to the error
		/// list but bError is still cleared.
		/// </summary>
		public static int glCreateGoodsIssueSlip(ClientInfo oclientinfo, int lOrderID, Recordset rsProducts,ref Boolean bError)
		{
			Recordset rs;
			// The order type number is passed to gbInitOrderType as is.
			const int ciOrderTypeGoodsIssueSlipIssueSlip=11;
			TalsaLor.Purchase.Orders.PurchaseOrder oGoodsIssueSlip = new TalsaLor.Purchase.Orders.PurchaseOrder();
			TalsaLor.Purchase.Orders.PurchaseOrderPos oPos;
			int lSupplierID;
			Boolean bCreated = false;
			// Starts as true so every early return and the catch report an error; only the
			// "nothing to create" branch and the path after the save clear it.
			bError = true;
			try
			{
				// Supplier and purchase order number are taken through the join from the external
				// order to its purchase order.
				rs = DataMethods.grsGetDBRecordset(oclientinfo, "SupplierID,tdPurchaseOrders.OrderNumber", "tdExternalProductionOrders  inner join tdPurchaseOrders on tdExternalProductionOrders.PurchaseOrderID = tdPurchaseOrders.OrderID", "tdExternalProductionOrders.OrderID=" + lOrderID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
				lSupplierID = rs.get_Item("SupplierID").lValue;
				if (!oGoodsIssueSlip.gbNew(oclientinfo))
				{
					oclientinfo.oErrors.bAdd(0, Dictionary.gsTranslate(oclientinfo, "Fehler bei Initilisierung des Warenbegleitscheines"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
					return 0;
				}
				if (!oGoodsIssueSlip.gbInitOrderType(oclientinfo, ciOrderTypeGoodsIssueSlipIssueSlip))
				{
					oclientinfo.oErrors.bAdd(0, Dictionary.gsTranslate(oclientinfo, "Fehler bei Initilisierung des Warenbegleitscheines"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
					return 0;
				};
				if (!TalsaLor.Purchase.Orders.PurchaseOrderMethods.gbSetSupplier(oclientinfo, oGoodsIssueSlip, lSupplierID))
				{
					oclientinfo.oErrors.bAdd(0, Dictionary.gsTranslate(oclientinfo, "Fehler beim setzen des Kunden des Warenbegleitscheines"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
					return 0;
				}

				while (!rsProducts.EOF)
				{

					// Rows without ShowProviding are skipped but still advance the cursor.
					if (rsProducts.get_Item("ShowProviding").bValue)
					{
						oPos = new TalsaLor.Purchase.Orders.PurchaseOrderPos();
						if (!oPos.gbNew(oclientinfo, TalsaLor.Purchase.Orders.PublicEnums.wfEnumPurchasePosTypes.wfPurchasePosTypeProduct))
						{
							oclientinfo.oErrors.bAdd(0, Dictionary.gsTranslate(oclientinfo, "Fehler bei Initialisierung der Position des Warenbegleitscheines"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
							return 0;
						};

						if (!TalsaLor.Purchase.Orders.PurchaseOrderPosMethods.gbSetProduct(oclientinfo, oGoodsIssueSlip, oPos, rsProducts.get_Item("ProductID").lValue, true))
						{
							oclientinfo.oErrors.bAdd(0, Dictionary.gsTranslate(oclientinfo, "Fehler beim setzen des Produktes des Warenbegleitscheines"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
							return 0;
						}
						// WarehouseID is used only if the recordset has that column and the value
						// is not 0; otherwise the position keeps whatever gbSetProduct left.
						if (rsProducts.Fields.get_bItemExists("WarehouseID"))
						{
							int lWarehouseID=rsProducts.get_Item("WarehouseID").lValue;
							if (lWarehouseID != 0)
							{
								oPos.oMember.set_Prop("WarehouseID",lWarehouseID);
							}
						}
						// Quantity and Unit come straight from the pending EditQuantity and Unit
						// of the row.
						oPos.oMember.set_Prop("Quantity", rsProducts.get_Item("EditQuantity").cValue);
						oPos.oMember.set_Prop("Unit", rsProducts.get_Item("Unit").sValue);
						// The full variant XML is built (bOnlyConfigs false), with the warehouse
						// taken from the row's WarehouseID.
						TalsaLor.Purchase.Orders.PurchaseOrderPosTools.gbSetStockVariantXml(oclientinfo, oGoodsIssueSlip, oPos, msGetStockVariantXml(oclientinfo, rsProducts, false));
						// A failed add returns 0 with bError still true and no message added here.
						if (!oGoodsIssueSlip.Positions.bAdd(oPos))
							return 0;
						bCreated = true;
					}
					rsProducts.MoveNext();
				}

				// No row qualified: not an error, so bError is cleared before returning 0.
				if (!bCreated)
				{
					bError = false;
					return 0;
				}
				//KSS auf AnBs Nummer setzen
				oGoodsIssueSlip.oMember.set_Prop("MainReferenceNumber", rs.get_Item("OrderNumber").sValue);


				// Positions are renumbered before the save so the stored position numbers follow
				// the order in which they were added.
				TalsaLor.Purchase.Orders.PurchaseOrderMethods.gbRenumberPos(oclientinfo, oGoodsIssueSlip);
				lOrderID = TalsaLor.Purchase.Orders.PurchaseOrderMethodsT.glSavePurchaseOrder(oclientinfo, oGoodsIssueSlip, true);
				if (lOrderID == 0)
					oclientinfo.oErrors.bAdd(0, oGoodsIssueSlip.oMember.get_sProp("Message", ""), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);

				bError = false;
				return lOrderID;

			}
			catch (Exception ex)
			{
				// Any exception becomes an error entry with its message; bError stays true, so
				// glSaveStock rolls back.
				oclientinfo.oErrors.bAdd(0, Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei der Erzeugung des Warenbegleitscheines:") + ex.Message, "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
				return 0;
			}
		}
		/// <summary>
		/// Marks the external order as completed (Completed = -1) after deleting the type 5
		/// planning rows of all its positions. mbCreateExternalPosFromComponent and
		/// mbInsertPPSOrderPos check Completed before creating new planning rows, so none reappear
		/// afterwards. Returns true whenever it returns.
		/// </summary>
		public static Boolean gbSetOrderCompleted(ClientInfo oClientInfo, int lOrderID)
		{
			FastRecordset rs;

			// Column 0 of the fast recordset is OrderPosID, the only column selected.
			rs = DataMethods.gfrsGetFastRecordset(oClientInfo, "OrderPosID", "tdExternalProductionOrderPos", "OrderID=" + lOrderID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);

			while (!rs.EOF)
			{
				DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", "OrderPosID=" + rs[0].lValue.ToString() + " AND PlanningType=5");
				rs.MoveNext();
			}


			DataMethods2.glDBUpdate(oClientInfo, "tdExternalProductionOrders", "Completed=-1", "OrderID=" + lOrderID.ToString());

			return true;

		}

		/// <summary>
		/// Returns the full variant XML of one external position, using its source WarehouseID.
		/// </summary>
		public static String gsGetStockVariantXml(ClientInfo oClientInfo, int lOrderPosID)
		{
			return gsGetStockVariantXml(oClientInfo, lOrderPosID, false);
		}

		/// <summary>
		/// Loads the position by ID and builds its full variant XML; bTarget true puts
		/// TargetWarehouseID into the XML instead of WarehouseID. Returns "" when no such position
		/// exists.
		/// </summary>
		public static String gsGetStockVariantXml(ClientInfo oClientInfo, int lOrderPosID, Boolean bTarget)
		{
			Recordset rsPos;
			rsPos = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrderPos", "OrderPosID=" + lOrderPosID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			if (!rsPos.EOF)
				return msGetStockVariantXml(oClientInfo, rsPos, false, ref bTarget);
			return "";
		}

		/// <summary>
		/// Inserts or updates the external order header for one purchase position and variant, then
		/// builds its positions. The header is keyed by purchase order, purchase position and
		/// VariantID. Positions come from a PPS or production order when the purchase position is
		/// linked to one, otherwise from a component list. Returns false with sErrMsg set when no
		/// component list can be found; later failures come from the position builders.
		/// </summary>
		private static Boolean mbCreateExternalProductionOrder(ClientInfo oClientInfo, TalsaLor.Purchase.Orders.PurchaseOrder oPurchaseOrder, TalsaLor.Purchase.Orders.PurchaseOrderPos oPurchasePos, int lVariantID, decimal cQuantity, ref string sErrMsg)
		{
			int lExternalOrderID, lNewComponentID;
			Boolean bAddExternalOrder = false;
			DynamicObject oEO;
			Recordset rs;
			String sWhere, sSql;
			String sFields = "";
			String sValues = "";
			// A purchase position counts as production-linked when either a production order
			// position state or a PPS position is set on it.
			bool bIsPPS = (oPurchasePos.oMember.get_lProp("ProductionOrderPosStateID", 0) != 0) || (oPurchasePos.oMember.get_lProp("PPSOrderPosID", 0) != 0);

			// -1 stays in place for production-linked positions and is then written into the
			// header's ComponentID.
			lNewComponentID = -1;
			if (!bIsPPS)
			{
				int lProductID;
				int lExternalComponentID;

				lProductID = oPurchasePos.oMember.get_lProp("ProductID", 0);
				// Prefers a component list with Status 4 for this product, variant and the
				// purchase order's supplier, and falls back to the released component list of the
				// product and variant; 0 from both means none is available.
				lExternalComponentID = DataMethods.glGetDBValue(oClientInfo, "ComponentID", "tdComponents", "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND Status=4" + " AND SupplierID=" + oPurchaseOrder.oMember.get_lProp("SupplierID", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
				if (lExternalComponentID == 0)
				{
					lNewComponentID = TalsaLor.Manufacturing.Components.Functions.glGetReleasedComponent(oClientInfo, lProductID, lVariantID);
				}
				else
				{
					lNewComponentID = lExternalComponentID;
				}
				if (lNewComponentID == 0)
				{
					sErrMsg = Dictionary.gsTranslate(oClientInfo, "Fehler beim Anlegen des Fremdfertigungsauftrags: keine freigegebene Stückliste vorhanden");
					return false;
				}
			}

			sWhere = "PurchaseOrderID=" + oPurchaseOrder.lOrderID.ToString() + " AND PurchaseOrderPosID=" + oPurchasePos.oMember.get_lProp("OrderPosID", 0).ToString()
						+ " AND VariantID=" + lVariantID.ToString();
			// 0 means no header exists yet for this purchase position and variant.
			lExternalOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdExternalProductionOrders", sWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);

			if (lExternalOrderID == 0)
			{
				bAddExternalOrder = true;
				lExternalOrderID = RecordID.glGetNextRecordID(oClientInfo, "tdExternalProductionOrders");
			}

			// Property names on this object are column names of tdExternalProductionOrders; the
			// insert or update expression below is built from them.
			oEO = new DynamicObject();

			oEO.set_Prop("OrderID", lExternalOrderID);
			oEO.set_Prop("DivisionNr", oPurchaseOrder.oMember.get_lProp("DivisionNr", 0));
			oEO.set_Prop("OrderDate", oPurchasePos.oMember.get_dtProp("DeliveryDate"));
			oEO.set_Prop("ProductID", oPurchasePos.oMember.get_lProp("ProductID", 0));
			oEO.set_Prop("PurchaseOrderID", oPurchaseOrder.oMember.get_lProp("OrderID", 0));
			oEO.set_Prop("PurchaseOrderPosID", oPurchasePos.oMember.get_lProp("OrderPosID", 0));
			oEO.set_Prop("PurchaseOrderMainPosID", oPurchasePos.oMember.get_lProp("MainPosID", 0));
			// The order number is the purchase order number and position number joined by a dot,
			// for example "4711" and "3" give "4711.3", cut to 50 characters.
			oEO.set_Prop("OrderNumber", StringFunctions.Left(oPurchaseOrder.oMember.get_sProp("OrderNumber", "") + "." + oPurchasePos.oMember.get_sProp("PosNumber", ""), 50));
			oEO.set_Prop("VariantID", lVariantID);
			oEO.set_Prop("ComponentID", lNewComponentID);

			// Handlers of the before event receive the header object and may change it, so
			// ComponentID is read back and the handler's value is used for the positions.
			SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ExternalProduction", "CreateOrder", "", oEO);
			lNewComponentID = oEO.get_lProp("ComponentID", 0);

			// ManualStockFlag and OrderDesc are set only for a new header, so an existing header
			// keeps its values.
			if (bAddExternalOrder)
			{
				if (Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "External_SetManualStockFlag", 0, 0, 0) == PublicConstants.ciTrue)
					oEO.set_Prop("ManualStockFlag", PublicConstants.ciTrue);
				oEO.set_Prop("OrderDesc", StringFunctions.Left(oPurchaseOrder.oMember.get_sProp("OrderNumber", "") + " " + oPurchasePos.oMember.get_sProp("Name1", ""), 50));

				// "1=2" returns no rows; the empty recordset only supplies the column layout for
				// the insert expression.
				rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrders", "1=2", "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
				DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oEO, rs, "", ref sFields, ref sValues);

				sSql = "INSERT INTO tdExternalProductionOrders(" + sFields + ") VALUES(" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo, sSql);
			}
			else
			{
				rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrders", "OrderID=" + lExternalOrderID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);

				// The update expression is built against the current row, and the update runs only
				// when it is not empty.
				DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oEO, rs, "", ref sFields);
				// For an existing header, the positions below are built from the ComponentID that
				// the row held when it was read.
				if (rs.get_Item("ComponentID").lValue != lNewComponentID)
				{
					lNewComponentID = rs.get_Item("ComponentID").lValue;
				}

				if (sFields.bIsNotNullOrEmpty())
					DataMethods2.glDBUpdate(oClientInfo, "tdExternalProductionOrders", sFields, "OrderID=" + lExternalOrderID.ToString());
			}



			// The header ID is passed on so that every position row refers to it.
			if (bIsPPS)
				return mbCreateExternalPosFromProduction(oClientInfo, oPurchaseOrder, oPurchasePos, lVariantID, cQuantity, ref sErrMsg, lExternalOrderID);
			else
				return mbCreateExternalPosFromComponent(oClientInfo, oPurchaseOrder, oPurchasePos, lVariantID, cQuantity, ref sErrMsg, lExternalOrderID, lNewComponentID);
		}


		/// <summary>
		/// Builds or refreshes one external position for each purchase-type member of the component
		/// list exploded for cQuantity, keyed by order and ComponentPosID. New positions get
		/// warehouses and a movement type. Providing positions get a pending EditQuantity according
		/// to External_SetProvidingQuantity, and a PlanningType 5 row tracks the undelivered base
		/// quantity unless the member's external production type is marked IsInformation. Returns
		/// false only when a variant cannot be determined, leaving earlier members written.
		/// </summary>
		private static Boolean mbCreateExternalPosFromComponent(ClientInfo oClientInfo, TalsaLor.Purchase.Orders.PurchaseOrder oPurchaseOrder, TalsaLor.Purchase.Orders.PurchaseOrderPos oPurchasePos, int lVariantID, decimal cQuantity, ref string sErrMsg, int lOrderID, int lComponentID)
		{
			DynamicObject oNewPos;
			Boolean bNew;
			String sSql, sWhere;
			String sFields = "";
			String sValues = "";
			Recordset rs;
			decimal cOldBaseQuantity;
			int lMovementTypeID;
			Collection colComponents;
			int lExternalProductionMode;

			cOldBaseQuantity = 0;

			// A null list means there is nothing to explode and counts as success.
			colComponents = TalsaLor.Manufacturing.Components.Functions.gcolGetPlainComponentMembers(oClientInfo, lComponentID, cQuantity, TalsaLor.Manufacturing.Components.PublicEnums.wfEnumComponentPosTypes.wfPurchase, true, true, false, 0, DataTypeFunctions.dtNull, true);
			if (colComponents == null)
				return true;


			// Modes: 0 or less leaves EditQuantity untouched; a positive value prefills it with
			// the full need; 2 additionally caps it by source stock; 3 caps it by what the target
			// warehouse still lacks.
			lExternalProductionMode = Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "External_SetProvidingQuantity", null, 0, 0);
			bool bIsLvAdditional;
			// When set, planning dates are moved earlier by the supplier's ProcurementTime in
			// days.
			bIsLvAdditional = Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "External_UseProcurementForDispoDelivery", false, 0, 0);
			// The produced product's PPSVariantMatching flag turns on mapping of the parent
			// variant onto component variants.
			bool bUseVariants=DataMethods.gbGetDBValue(oClientInfo, "PPSVariantMatching", "tdProducts", "ProductID=" + oPurchasePos.oMember.get_lProp("ProductID", 0).ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			int cProcurementTimeSupplier=0;
			if (bIsLvAdditional)
				cProcurementTimeSupplier = DataMethods.glGetDBValue(oClientInfo, "ProcurementTime", "tdProductSuppliers", "ProductID=" + oPurchasePos.oMember.get_lProp("ProductID", 0).ToString()
				+" AND SupplierID="+oPurchaseOrder.oMember.get_lProp("SupplierID",0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);


			foreach (DynamicObject oComponentMember in colComponents)
			{
				oNewPos = new DynamicObject();
				bNew = false;

				// Looks up an existing position of this order for the same component position; 0
				// means a new one.
				oNewPos.set_Prop("OrderPosID", DataMethods.glGetDBValue(oClientInfo, "OrderPosID", "tdExternalProductionOrderPos",
						"OrderID=" + lOrderID.ToString() + " AND ComponentPosID=" + oComponentMember.get_lProp("ComponentPosID", 0).ToString(),
						0, PublicEnums.wfEnumDataSources.wfDataSourceDefault));
				if (oNewPos.get_lProp("OrderPosID", 0) == 0)
				{
					bNew = true;
					oNewPos.set_Prop("OrderPosID", RecordID.glGetNextRecordID(oClientInfo, "tdExternalProductionOrderPos"));
				}
				
				// Variante der Stückliste in eine Artikelvariante umwandeln
				 oNewPos.set_Prop("OrderID", lOrderID);
					oNewPos.set_Prop("ProductID", oComponentMember.get_lProp("ReferenceKeyID", 0));

				// Mapping applies only when the product flag is set, the component position type
				// has variants and the referenced product has mandatory dimensions (Mandetory =
				// -1).
				if (bUseVariants)
				{
					if(DataMethods.gbDBExists(oClientInfo,"*","tdComponentPosTypes","HasVariants<>0 AND ComponentPosTypeID=" + oComponentMember.get_lProp("ComponentPosTypeID", 0).ToString(), PublicEnums.wfEnumDataSources.wfDataSourceDefault))
					{
					if(DataMethods.gbDBExists(oClientInfo,"*","tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID", "d.Mandetory=-1 AND pd.ProductID=" + oComponentMember.get_lProp("ReferenceKeyID", 0).ToString(), PublicEnums.wfEnumDataSources.wfDataSourceDefault))
						{
						int lStartVariantID=lVariantID;
						// Builds the component variant from the parent's VariantID, filling
						// dimensions the parent lacks from the member's ReferenceVariantID;
						// mlGetVariantID throws instead of returning when no value is found for a
						// dimension.
						int lEndVariantID=mlGetVariantID(oClientInfo,lStartVariantID,oComponentMember.get_lProp("ReferenceKeyID", 0),oComponentMember.get_lProp("ReferenceVariantID", 0));
						if(lEndVariantID<=0)
						{
							oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Artikelvariante konnte nicht bestimmt werden"));
							return false;
						}
							oNewPos.set_Prop("VariantID", lEndVariantID);
					}
					}
				}

				// Without a mapped variant, the member's own ReferenceKeyVariantID is used.
				if(!oNewPos.bPropExists("VariantID"))
				{
					oNewPos.set_Prop("VariantID", oComponentMember.get_lProp("ReferenceKeyVariantID", 0));
				}




				oNewPos.set_Prop("Quantity", oComponentMember.get_cProp("CalcQuantity", decimal.Zero));
				oNewPos.set_Prop("Unit", oComponentMember.get_sProp("ComponentPosUnit", ""));
				oNewPos.set_Prop("BaseQuantity", oComponentMember.get_cProp("CalcBaseQuantity", decimal.Zero));
				oNewPos.set_Prop("ComponentPosID", oComponentMember.get_lProp("ComponentPosID", 0));
				bool bShowProviding;
				// ShowProviding is set when ExternalProduction equals ciTrue or 10;
				// IsExternalProviding stores the same flag as an integer.
				if ((oComponentMember.get_lProp("ExternalProduction", 0) == PublicConstants.ciTrue)
					|| (oComponentMember.get_lProp("ExternalProduction", 0) == 10))
				{
					bShowProviding = true;
					oNewPos.set_Prop("ShowProviding", PublicConstants.ciTrue);
				}
				else
				{
					bShowProviding = false;
					oNewPos.set_Prop("ShowProviding", 0);
				}
				oNewPos.set_Prop("IsExternalProviding", DataTypeFunctions.glCInt(bShowProviding));
				// An existing position gets its stored TargetWarehouseID back, and WarehouseID and
				// MovementTypeID are set only for new positions.
				if (!bNew)
					oNewPos.set_Prop("TargetWarehouseID", DataMethods.glGetDBValue(oClientInfo, "TargetWarehouseID", "tdExternalProductionOrderPos", "OrderPosID=" + oNewPos.get_lProp("OrderPosID", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault));
				else
				{
					sWhere = "ProductID=" + oComponentMember.get_lProp("ReferenceKeyID", 0).ToString();
					// A division-dependent product reads its main warehouse for the purchase
					// order's division, any other product for division 0.
					if (DataMethods.glGetDBValue(oClientInfo, "DivisionDependency", "tdProducts", "ProductID=" + oComponentMember.get_lProp("ReferenceKeyID", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault) != 0)
						sWhere += " AND DivisionNr=" + oPurchaseOrder.oMember.get_lProp("DivisionNr", 0).ToString();
					else
						sWhere = sWhere + " AND DivisionNr=0";
					oNewPos.set_Prop("WarehouseID", DataMethods.glGetDBValue(oClientInfo, "MainWarehouse", "tdProductStockInfo", sWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault));
					// The target is the supplier's DefaultWarehouse.
					oNewPos.set_Prop("TargetWarehouseID", DataMethods.glGetDBValue(oClientInfo, "tdSuppliers.DefaultWarehouse", "tdSuppliers", "tdSuppliers.SupplierID=" + oPurchaseOrder.oMember.get_lProp("SupplierID", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault));

					// bei NEW bekommen alle positionen die Bewegungsart zugewiesen
					lMovementTypeID = Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "External_MovementTypeIDDefault", 16, 0, 0);
					//Lohnbearbeitung
					if (oComponentMember.get_lProp("ExternalProduction", 0) == 1)
					{
						// ExternalProduction 1 forces movement type 16 and clears the target
						// warehouse.
						lMovementTypeID = 16;
						oNewPos.set_Prop("TargetWarehouseID", 0);
					}
					oNewPos.set_Prop("MovementTypeID", lMovementTypeID);


				}
				// Applies to providing members and to ExternalProduction 1 members, for new and
				// existing positions alike, so a refresh overwrites a pending EditQuantity.
				if ((bShowProviding || oComponentMember.get_lProp("ExternalProduction", 0) == 1) && lExternalProductionMode > 0)

				{
					oNewPos.set_Prop("EditQuantity", oComponentMember.get_cProp("CalcQuantity", decimal.Zero));
					oNewPos.set_Prop("EditBaseQuantity", oComponentMember.get_cProp("CalcBaseQuantity", decimal.Zero));

					// Mode 2 caps the pending amount by stock: at WarehouseID if set, otherwise
					// total product stock. Negative stock counts as 0. Because an existing
					// position has no WarehouseID on this object, it uses total stock. For
					// example, a need of 10 with 6 in stock gives EditQuantity 6.
					if (lExternalProductionMode == 2)
					{
						decimal cQuantityStored;
						decimal cQuantityMaxStored = decimal.Zero;
						if (oNewPos.get_lProp("WarehouseID", 0) != 0)
							cQuantityStored = TalsaLor.Stock.StockMain.StockProductInfo.gcGetWarehouseStock(oClientInfo, oNewPos.get_lProp("ProductID", 0), 0, oNewPos.get_lProp("WarehouseID", 0));
						else
							cQuantityStored = TalsaLor.Stock.StockMain.StockProductInfo.gcGetProductStock(oClientInfo, oNewPos.get_lProp("ProductID", 0), 0, "");
						if (cQuantityStored < decimal.Zero) cQuantityStored = decimal.Zero;
						TalsaLor.Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oClientInfo, cQuantityStored, oNewPos.get_sProp("Unit", ""), oNewPos.get_lProp("ProductID", 0), ref cQuantityMaxStored);

						if (cQuantityMaxStored < oNewPos.get_cProp("EditQuantity", decimal.Zero))
						{
							oNewPos.set_Prop("EditQuantity", cQuantityMaxStored);
							// EditBaseQuantity takes the stock in base units, while EditQuantity
							// takes the converted amount.
							oNewPos.set_Prop("EditBaseQuantity", cQuantityStored);
						}
					}

					// Mode 3 applies only with a target warehouse and caps by what is still
					// missing there.
					if (lExternalProductionMode == 3 && oNewPos.get_lProp("TargetWarehouseID", 0) != 0)
					{
						decimal cOrderNotStoredQuantity;
						decimal cQuantityStored;
						decimal cQuantityMaxStored = decimal.Zero;
						// Sums the base quantity not yet removed (BaseQuantity minus
						// StockOutBaseQuantity) over this supplier's other uncompleted external
						// positions for the same product, excluding this position.
						cOrderNotStoredQuantity = DataMethods.gcGetDBValue(oClientInfo, "sum(tdExternalProductionOrderPos.BaseQuantity - isnull(tdExternalProductionOrderPos.StockOutBaseQuantity,0))",
						"tdExternalProductionOrderPos inner join tdExternalProductionOrders on tdExternalProductionOrderPos.OrderID = tdExternalProductionOrders.OrderID inner join tdPurchaseOrders on tdPurchaseOrders.OrderID = tdExternalProductionOrders.PurchaseOrderID",
						"SupplierID = "+oPurchaseOrder.oMember.get_lProp("SupplierID",0).ToString()+" and tdExternalProductionOrderPos.ProductID=" + oNewPos.get_lProp("ProductID", 0).ToString() +
						" and tdExternalProductionOrderPos.OrderPosID<>"+oNewPos.get_lProp("OrderPosID",0).ToString()+" and tdExternalProductionOrders.Completed=0", decimal.Zero,PublicEnums.wfEnumDataSources.wfDataSourceDefault);

						cQuantityStored = TalsaLor.Stock.StockMain.StockProductInfo.gcGetWarehouseStock(oClientInfo, oNewPos.get_lProp("ProductID", 0), 0, oNewPos.get_lProp("TargetWarehouseID", 0));

						// Missing = need - target stock + other open quantity, for example 10 - 8
						// + 3 = 5, floored at 0 and converted to the position's unit before
						// capping.
						cQuantityStored = oComponentMember.get_cProp("CalcBaseQuantity", decimal.Zero) - cQuantityStored+cOrderNotStoredQuantity;
						if (cQuantityStored < decimal.Zero) cQuantityStored = decimal.Zero;
						TalsaLor.Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oClientInfo, cQuantityStored, oNewPos.get_sProp("Unit", ""), oNewPos.get_lProp("ProductID", 0), ref cQuantityMaxStored);

						if (cQuantityMaxStored < oNewPos.get_cProp("EditQuantity", decimal.Zero))
						{
							oNewPos.set_Prop("EditQuantity", cQuantityMaxStored);
							oNewPos.set_Prop("EditBaseQuantity", cQuantityStored);
						}
					}
				}

				sFields = "";
				sValues = "";
				if (bNew)
				{
					// The empty recordset ("1=2") supplies only the column layout for the insert.
					rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrderPos", "1=2", "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
					DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oNewPos, rs, "", ref sFields, ref sValues);

					sSql = "INSERT INTO tdExternalProductionOrderPos(" + sFields + ") VALUES(" + sValues + ")";
					DataMethods2.glDBExecute(oClientInfo, sSql);
				}
				else
				{
					rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrderPos", "OrderPosID=" + oNewPos.get_lProp("OrderPosID", 0).ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
					// The stored Quantity is kept as cOldBaseQuantity before the update; the
					// planning delta below subtracts it from the new BaseQuantity.
					cOldBaseQuantity = rs.get_Item("Quantity").cValue;
					DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oNewPos, rs, "", ref sFields);
					if (sFields.bIsNotNullOrEmpty())
						DataMethods2.glDBUpdate(oClientInfo, "tdExternalProductionOrderPos", sFields, "OrderPosID=" + oNewPos.get_lProp("OrderPosID", 0).ToString());
				}

				// External production types marked IsInformation get no planning row at all.
				if (!DataMethods.gbGetDBValue(oClientInfo, "IsInformation", "tdComponentPosExternalProductionTypes", "ExternalProductionTypeID=" + oComponentMember.get_lProp("ExternalProduction", 0).ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceDefault))
				{
					int lPlanningID;

					lPlanningID = DataMethods.glGetDBValue(oClientInfo, "PlanningID", "tdProductPlanning", "OrderPosID=" + oNewPos.get_lProp("OrderPosID", 0).ToString() + " and PlanningType=5", 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
					decimal cDeliveryQuantity = DataMethods.gcGetDBValue(oClientInfo, "DeliveryBaseQuantity", "tdExternalProductionOrderPos", "OrderPosID=" + oNewPos.get_lProp("OrderPosID", 0).ToString(), decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
					System.DateTime dtDateOfProcurement;
					// For example, with a supplier procurement time of 10, a delivery date of the
					// 20th plans the demand on the 10th.
					if(bIsLvAdditional)
						dtDateOfProcurement=oPurchasePos.oMember.get_dtProp("DeliveryDate").AddDays(-1*cProcurementTimeSupplier);
					else
						dtDateOfProcurement=oPurchasePos.oMember.get_dtProp("DeliveryDate");
					if (lPlanningID == 0)
					{
						// A new planning row is written only when undelivered quantity remains and
						// the order is not completed, for example BaseQuantity 12 -
						// DeliveryBaseQuantity 4 plans 8.
						if ((oNewPos.get_cProp("BaseQuantity", decimal.Zero) - cDeliveryQuantity) > decimal.Zero
							&& DataMethods.gbDBExists(oClientInfo, "*", "tdExternalProductionOrders", "Completed=0 AND OrderID="+lOrderID.ToString(),PublicEnums.wfEnumDataSources.wfDataSourceDefault))
						{
							lPlanningID = RecordID.glGetNextRecordID(oClientInfo, "tdProductPlanning");
							sSql = "INSERT INTO tdProductPlanning(PlanningID,OrderPosID,PlanningType,"
									+ "DivisionNr,ProductID,DeliveryDate,Quantity,MainPosID,VariantID,ProjectID)"
									+ "VALUES(" + lPlanningID.ToString() + ","
									+ oNewPos.get_lProp("OrderPosID", 0).ToString() + ",5,"
									+ oPurchaseOrder.oMember.get_lProp("DivisionNr", 0).ToString() + ","
									+ oComponentMember.get_lProp("ReferenceKeyID", 0).ToString() + ","
									+ dtDateOfProcurement.gs2Sql() + ","
									+ DataTypeFunctions.Str(oNewPos.get_cProp("BaseQuantity", decimal.Zero) - cDeliveryQuantity) + ",0,"
									+ oComponentMember.get_lProp("ReferenceKeyVariantID", 0).ToString() + ","
									+ oPurchaseOrder.oMember.get_lProp("ProjectID", 0).ToString() + ")";
							DataMethods2.glDBExecute(oClientInfo, sSql);
						}
					}
					else
					{
						// An existing row moves by the change in quantity and gets the recomputed
						// date; a row that falls to 0 or below is deleted.
						sSql = "Quantity=Quantity + " + DataTypeFunctions.Str(oNewPos.get_cProp("BaseQuantity", decimal.Zero) - cOldBaseQuantity);
						sSql = sSql+",DeliveryDate="+ dtDateOfProcurement.gs2Sql();
						DataMethods2.glDBUpdate(oClientInfo, "tdProductPlanning",
								sSql,
								"PlanningID=" + lPlanningID.ToString());
						DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", "Quantity<=0 and PlanningID=" + lPlanningID.ToString());
					}
				}
			}
			return true;
		}


		/// <summary>
		/// Builds external positions from a production source instead of a component list. When PPS
		/// orders are enabled, the PPS order, or a single PPS position's sub-positions, is walked
		/// recursively through mbInsertPPSOrderPositions. Otherwise the members of the classic
		/// production order position are read, and only externally produced members with
		/// ComponentPosTypeID 2 become positions, keyed by ProductionOrderPosID. Returns false only
		/// when a PPS load or insert fails.
		/// </summary>
		private static Boolean mbCreateExternalPosFromProduction(ClientInfo oClientInfo, TalsaLor.Purchase.Orders.PurchaseOrder oPurchaseOrder, TalsaLor.Purchase.Orders.PurchaseOrderPos oPurchasePos, int lVariantID, decimal cQuantity, ref string sErrMsg, int lExternalProductionOrderID)
		{
			bool bIsPPS = TalsaLor.PPS.PPSOrders.PPSOrderFunctions.gbGetUsePPSOrders(oClientInfo);
			if (bIsPPS)
			{
				int lPPSOrderPosID;
				int lPPSOrderID;
				TalsaLor.PPS.PPSOrders.PPSOrder oPPSOrder = new TalsaLor.PPS.PPSOrders.PPSOrder();
				TalsaLor.PPS.PPSOrders.PPSOrderPos oPPSPos = new TalsaLor.PPS.PPSOrders.PPSOrderPos();
				TalsaLor.PPS.PPSOrders.PPSOrderPos oPPSTempPos = new TalsaLor.PPS.PPSOrders.PPSOrderPos();
				lPPSOrderPosID = oPurchasePos.oMember.get_lProp("PPSOrderPosID", 0);
				lPPSOrderID = oPurchasePos.oMember.get_lProp("PPSOrderID", 0);
				// Without a PPS order ID, only the sub-positions of the linked PPS position are
				// walked, not the position itself.
				if (lPPSOrderID == 0)
				{
					//PPS-Auftragsposition
					if (!oPPSPos.bLoad(oClientInfo, lPPSOrderPosID, false))
						return false;
					if (!mbInsertPPSOrderPositions(oClientInfo, oPurchaseOrder, oPPSPos.oPositions, lExternalProductionOrderID, cQuantity))
						return false;
				}
				else
				{
					//PPS-Auftrag
					if (!oPPSOrder.bLoad(oClientInfo, lPPSOrderID, false))
						return false;
					if (!mbInsertPPSOrderPositions(oClientInfo, oPurchaseOrder, oPPSOrder.oPositions, lExternalProductionOrderID, cQuantity))
						return false;
				}
			}
			else
			{
				Collection col;
				DynamicObject oPosMem;
				int lProductionOrderPosID, lProductionOrderID;

				// The production order position is found through its state row, and the production
				// order through that position.
				lProductionOrderPosID = DataMethods.glGetDBValue(oClientInfo, "ProductionOrderPosID", "tdProductionOrderPositionStates",
						"ProductionOrderPositionStateID=" + oPurchasePos.oMember.get_lProp("ProductionOrderPosStateID", 0).ToString(),
						0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);

				lProductionOrderID = DataMethods.glGetDBValue(oClientInfo, "ProductionOrderID", "tdProductionOrderPositions",
						"ProductionOrderPosID=" + lProductionOrderPosID.ToString(),
						0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);

				col = TalsaLor.Manufacturing.ProductionOrders.Functions.gcolGetPlainProductionOrderMembers(oClientInfo, lProductionOrderID, lProductionOrderPosID, cQuantity, TalsaLor.Manufacturing.Components.PublicEnums.wfEnumComponentPosTypes.wfComponent);
				// A null member list counts as success with nothing written.
				if (col == null)
					return true;

				foreach (DynamicObject oMember in col)
				{
					if (TalsaLor.Manufacturing.ProductionOrders.Functions.gbIsExternalProduction(oClientInfo,oMember.get_lProp("ExternalProduction")) && oMember.get_lProp("ComponentPosTypeID") == 2)
					{
						oPosMem = new DynamicObject();
						bool bNew;
						string sSql;
						string sFields;
						string sValues;

						bNew = false;
						oPosMem.set_Prop("OrderPosID", DataMethods.glGetDBValue(oClientInfo, "OrderPosID", "tdExternalProductionOrderPos", "OrderID=" + lExternalProductionOrderID.ToString() + " AND ProductionOrderPosID=" + oMember.get_lProp("ProductionOrderPosID", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault));
						if (oPosMem.get_lProp("OrderPosID", 0) == 0)
						{
							bNew = true;
							oPosMem.set_Prop("OrderPosID", RecordID.glGetNextRecordID(oClientInfo, "tdExternalProductionOrderPos"));
						}

						// CalcBaseQuantity is rounded by the product's unit rules first, and the
						// rounded value becomes both Quantity and BaseQuantity.
						oMember.set_Prop("CalcBaseQuantity", TalsaLor.Base.ProductUnits.ProductUnit.gcRoundUnit(oClientInfo,  (oMember.get_lProp("ReferenceKeyID")), "", oMember.get_cProp("CalcBaseQuantity",decimal.Zero)));

						oPosMem.set_Prop("OrderID", lExternalProductionOrderID);
						oPosMem.set_Prop("ProductID", oMember.get_lProp("ReferenceKeyID"));
						oPosMem.set_Prop("VariantID", oMember.get_lProp("ReferenceKeyVariantID"));


						oPosMem.set_Prop("Quantity", oMember.get_cProp("CalcBaseQuantity", decimal.Zero));
						oPosMem.set_Prop("Unit", oMember.get_sProp("ComponentPosUnit"));
						oPosMem.set_Prop("BaseQuantity", oMember.get_cProp("CalcBaseQuantity", decimal.Zero));
						oPosMem.set_Prop("ProductionOrderPosID", oMember.get_lProp("ProductionOrderPosID",0));

						if (bNew)
						{
							// Unlike the component path, the main warehouse lookup here also
							// filters by VariantID.
							string sPosWhere = "ProductID=" + oMember.get_lProp("ReferenceKeyID").ToString()
								+ " AND VariantID=" + oMember.get_lProp("ReferenceKeyVariantID").ToString();

							if (DataMethods.glGetDBValue(oClientInfo, "DivisionDependency", "tdProducts", "ProductID=" + oMember.get_lProp("ReferenceKeyID").ToString(),
								0, PublicEnums.wfEnumDataSources.wfDataSourceDefault) != 0)
								sPosWhere += " AND DivisionNr=" + oPurchaseOrder.oMember.get_lProp("DivisionNr", 0).ToString();
							else
								sPosWhere += " AND DivisionNr=0";

							// This path sets no EditQuantity prefill, no ExternalProduction 1
							// override and no planning row.
							int lMovementTypeID = Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "External_MovementTypeIDDefault", 16, 0, 0);
							oPosMem.set_Prop("MovementTypeID", lMovementTypeID);

							oPosMem.set_Prop("WarehouseID", DataMethods.glGetDBValue(oClientInfo, "MainWarehouse", "tdProductStockInfo", sPosWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault));
							oPosMem.set_Prop("TargetWarehouseID", DataMethods.glGetDBValue(oClientInfo, "tdSuppliers.DefaultWarehouse", "tdSuppliers", "tdSuppliers.SupplierID=" + oPurchaseOrder.oMember.get_lProp("SupplierID", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault));
						}

						sSql = "";
						sFields = "";
						sValues = "";
						if (bNew)
						{
							Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrderPos", "1=2", "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
							DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oPosMem, rs, "", ref sFields, ref sValues);

							sSql = "INSERT INTO tdExternalProductionOrderPos(" + sFields + ") VALUES(" + sValues + ")";
							DataMethods2.glDBExecute(oClientInfo, sSql);
						}
						else
						{
							Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrderPos", "OrderPosID=" + oPosMem.get_lProp("OrderPosID", 0).ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
							DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oPosMem, rs, "", ref sFields);
							if (sFields.bIsNotNullOrEmpty())
								DataMethods2.glDBUpdate(oClientInfo, "tdExternalProductionOrderPos", sFields, "OrderPosID=" + oPosMem.get_lProp("OrderPosID", 0).ToString());
						}
					}
				}
			}
			return true;
		}
		/// <summary>
		/// Walks a PPS position tree depth-first, inserting each position flagged as external into
		/// the external order and passing the quantity multiplied by ComponentQuantity to each
		/// deeper level. For example, cQuantity 5 with a position of ComponentQuantity 2 inserts 10
		/// for that position, and its child with ComponentQuantity 3 is called with 10 and inserts
		/// 30. Returns false only when a direct insert fails.
		/// </summary>
		private static Boolean mbInsertPPSOrderPositions(ClientInfo oClientInfo, TalsaLor.Purchase.Orders.PurchaseOrder oPurchaseOrder, TalsaLor.PPS.PPSOrders.PPSOrderPositions oPosCollection, int lExternalProductionOrderID, decimal cQuantity)
		{
			Boolean bResult;
			foreach (TalsaLor.PPS.PPSOrders.PPSOrderPos oPos in oPosCollection)
			{
				// Only positions for which get_lIsExternalNoInfoPos returns non-zero become
				// external positions; the others are still walked for their children.
				if (oPos.get_lIsExternalNoInfoPos(oClientInfo) != 0)
				{
					if (!mbInsertPPSOrderPos(oClientInfo, oPurchaseOrder, oPos, lExternalProductionOrderID, cQuantity))
						return false;
				}
				if (oPos.oPositions.lCount() > 0)
					bResult = mbInsertPPSOrderPositions(oClientInfo, oPurchaseOrder, oPos.oPositions, lExternalProductionOrderID, cQuantity * oPos.oMember.get_cProp("ComponentQuantity", decimal.Zero));
			}
			return true;
		}

		/// <summary>
		/// Inserts or updates one external position for a PPS position, keyed by order and
		/// PPSOrderPosID. The quantity is cQuantity times ComponentQuantity, divided by an optional
		/// conversion formula. Warehouses, movement type, EditQuantity modes and the PlanningType 5
		/// row follow the component path, but planning happens only when the PPS property
		/// PPSNoPlanningExternalOrders reads true.
		/// </summary>
		private static Boolean mbInsertPPSOrderPos(ClientInfo oClientInfo, TalsaLor.Purchase.Orders.PurchaseOrder oPurchaseOrder, TalsaLor.PPS.PPSOrders.PPSOrderPos oPPSOrderPos, int lExternalProductionOrderID, decimal cQuantity)
		{

			DynamicObject oPosMem = new DynamicObject();
			bool bNew, bShowProviding;
			string sSql, sFields, sValues;

			bNew = false;
			oPosMem.set_Prop("OrderPosID", DataMethods.glGetDBValue(oClientInfo, "OrderPosID", "tdExternalProductionOrderPos", "OrderID=" + lExternalProductionOrderID.ToString() + " AND PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault));
			if (oPosMem.get_lProp("OrderPosID", 0) == 0)
			{
				bNew = true;
				oPosMem.set_Prop("OrderPosID", RecordID.glGetNextRecordID(oClientInfo, "tdExternalProductionOrderPos"));
			}

			int lExternalProductionMode;

			// For example, cQuantity 10 with ComponentQuantity 2 gives 20.
			decimal cRelQuantity = cQuantity * oPPSOrderPos.oMember.get_cProp("ComponentQuantity", decimal.Zero);


			string sFormula = "";
			// The formula is cached per external order in the session cache, an empty result
			// included, so the three-table join runs once per order and client session.
			if (oClientInfo.oSessionCache.gbExistsValue("ExternalProductionMethods", "String", "QuantityFormula_" + lExternalProductionOrderID.ToString()))
			{
				sFormula = oClientInfo.oSessionCache.gsGetValue("ExternalProductionMethods", "String", "QuantityFormula_" + lExternalProductionOrderID.ToString(), "");
			}
			else
			{
				sFormula = DataMethods.gsGetDBValue(oClientInfo, "ExternalUnitConverionFormula", "tdExternalProductionOrders epo" +
					" INNER JOIN tdPurchaseOrderPos pop ON epo.PurchaseOrderPosID=pop.OrderPosID" +
					" INNER JOIN tdPPSOrderPositions ppop ON pop.PPSOrderPosID=ppop.PPSOrderPosID",
					"epo.OrderID=" + lExternalProductionOrderID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
				oClientInfo.oSessionCache.gbSetValue("ExternalProductionMethods", "String", "QuantityFormula_" + lExternalProductionOrderID.ToString(), sFormula);
			}
			if (!string.IsNullOrEmpty(sFormula))
			{
				EvalFunctions oEval = new EvalFunctions();
				// The formula is evaluated with $Quantity$ set to 1, giving a per-unit rate; if it
				// evaluates to 4, a relative quantity of 20 becomes 5.
				decimal cCorrectionRate = DataTypeFunctions.gcCCur(oEval.Evaluate(StringFunctions.Replace(sFormula, "$Quantity$", 1, false)));

				cRelQuantity = cRelQuantity / cCorrectionRate;
			}
			decimal cMengeBasiselnheit = 0;
			// BaseQuantity is the relative quantity converted from the PPS position's unit into
			// the product's base unit.
			TalsaLor.Base.ProductUnits.ProductUnit.gbConvertToBaseUnit(oClientInfo, cRelQuantity, oPPSOrderPos.oMember.get_sProp("PosUnit", ""),
				oPPSOrderPos.oMember.get_lProp("ReferenceKeyID"), ref cMengeBasiselnheit);

			oPosMem.set_Prop("OrderID", lExternalProductionOrderID);

			oPosMem.set_Prop("ProductID", oPPSOrderPos.oMember.get_lProp("ReferenceKeyID"));
			oPosMem.set_Prop("VariantID", oPPSOrderPos.oMember.get_lProp("ReferenceKeyVariantID"));
			oPosMem.set_Prop("Quantity", cRelQuantity);
			oPosMem.set_Prop("Unit", oPPSOrderPos.oMember.get_sProp("PosUnit", ""));
			oPosMem.set_Prop("BaseQuantity", cMengeBasiselnheit);
			oPosMem.set_Prop("PPSOrderPosID", oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0));

			// ShowProviding uses the same rule as the component path: ExternalProduction equal to
			// ciTrue or 10.
			if (oPPSOrderPos.oMember.get_lProp("ExternalProduction", 0) == PublicConstants.ciTrue
				|| oPPSOrderPos.oMember.get_lProp("ExternalProduction", 0) == 10)
			{
				bShowProviding = true;
				oPosMem.set_Prop("ShowProviding", PublicConstants.ciTrue);
			}
			else
			{
				bShowProviding = false;
				oPosMem.set_Prop("ShowProviding", 0);
			}

			oPosMem.set_Prop("IsExternalProviding", DataTypeFunctions.glCInt(bShowProviding));
			// An existing position gets its stored TargetWarehouseID back; new ones get supplier
			// target, movement type and main warehouse.
			if (!bNew)
				oPosMem.set_Prop("TargetWarehouseID", DataMethods.glGetDBValue(oClientInfo, "TargetWarehouseID", "tdExternalProductionOrderPos", "OrderPosID=" + oPosMem.get_lProp("OrderPosID", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault));
			else
			{
				string sPosWhere = "ProductID=" + oPPSOrderPos.oMember.get_lProp("ReferenceKeyID").ToString()
					+ " AND VariantID=" + oPPSOrderPos.oMember.get_lProp("ReferenceKeyVariantID").ToString();

				if (DataMethods.glGetDBValue(oClientInfo, "DivisionDependency", "tdProducts", "ProductID=" + oPPSOrderPos.oMember.get_lProp("ReferenceKeyID").ToString(),
					0, PublicEnums.wfEnumDataSources.wfDataSourceDefault) != 0)
					sPosWhere += " AND DivisionNr=" + oPurchaseOrder.oMember.get_lProp("DivisionNr", 0).ToString();
				else
					sPosWhere += " AND DivisionNr=0";

				oPosMem.set_Prop("TargetWarehouseID", DataMethods.glGetDBValue(oClientInfo, "tdSuppliers.DefaultWarehouse", "tdSuppliers", "tdSuppliers.SupplierID=" + oPurchaseOrder.oMember.get_lProp("SupplierID", 0).ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault));

				int lMovementTypeID = Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "External_MovementTypeIDDefault", 16, 0, 0);
				//Lohnbearbeitung
				if (oPPSOrderPos.oMember.get_lProp("ExternalProduction", 0) == 1)
				{
					// ExternalProduction 1 forces movement type 16 and clears the target
					// warehouse, as in the component path.
					lMovementTypeID = 16;
					oPosMem.set_Prop("TargetWarehouseID", 0);
				}

				oPosMem.set_Prop("MovementTypeID", lMovementTypeID);
				oPosMem.set_Prop("WarehouseID", DataMethods.glGetDBValue(oClientInfo, "MainWarehouse", "tdProductStockInfo", sPosWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault));
			}

			decimal cQuantityStored, cQuantityMaxStored;
			cQuantityMaxStored = decimal.Zero;
			lExternalProductionMode = Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "External_SetProvidingQuantity", null, 0, 0);
			// Same prefill modes as mbCreateExternalPosFromComponent, here based on this
			// position's Quantity and BaseQuantity.
			if ((bShowProviding || oPPSOrderPos.oMember.get_lProp("ExternalProduction", 0) == 1) && lExternalProductionMode > 0)
			{
				oPosMem.set_Prop("EditQuantity", oPosMem.get_cProp("Quantity", decimal.Zero));
				oPosMem.set_Prop("EditBaseQuantity", oPosMem.get_cProp("BaseQuantity", decimal.Zero));

				if (lExternalProductionMode == 2)
				{
					if (oPosMem.get_lProp("WarehouseID", 0) != 0)
						cQuantityStored = TalsaLor.Stock.StockMain.StockProductInfo.gcGetWarehouseStock(oClientInfo, oPosMem.get_lProp("ProductID", 0), 0, oPosMem.get_lProp("WarehouseID", 0));
					else
						cQuantityStored = TalsaLor.Stock.StockMain.StockProductInfo.gcGetProductStock(oClientInfo, oPosMem.get_lProp("ProductID", 0), 0, "");
					if (cQuantityStored < decimal.Zero) cQuantityStored = decimal.Zero;
					TalsaLor.Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oClientInfo, cQuantityStored, oPosMem.get_sProp("Unit", ""), oPosMem.get_lProp("ProductID", 0), ref cQuantityMaxStored);

					if (cQuantityMaxStored < oPosMem.get_cProp("EditQuantity", decimal.Zero))
					{
						oPosMem.set_Prop("EditQuantity", cQuantityMaxStored);
						oPosMem.set_Prop("EditBaseQuantity", cQuantityStored);
					}
				}

				if (lExternalProductionMode == 3 && oPosMem.get_lProp("TargetWarehouseID", 0) != 0)
				{
					decimal cOrderNotStoredQuantity = DataMethods.gcGetDBValue(oClientInfo, "sum(tdExternalProductionOrderPos.BaseQuantity - isnull(tdExternalProductionOrderPos.StockOutBaseQuantity,0))",
					"tdExternalProductionOrderPos inner join tdExternalProductionOrders on tdExternalProductionOrderPos.OrderID = tdExternalProductionOrders.OrderID inner join tdPurchaseOrders on tdPurchaseOrders.OrderID = tdExternalProductionOrders.PurchaseOrderID",
					"SupplierID = " + oPurchaseOrder.oMember.get_lProp("SupplierID", 0).ToString() + " and tdExternalProductionOrderPos.ProductID=" + oPosMem.get_lProp("ProductID", 0).ToString() +
					" and tdExternalProductionOrderPos.OrderPosID<>" + oPosMem.get_lProp("OrderPosID", 0).ToString() + " and tdExternalProductionOrders.Completed=0", decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceDefault);

					cQuantityStored = TalsaLor.Stock.StockMain.StockProductInfo.gcGetWarehouseStock(oClientInfo, oPosMem.get_lProp("ProductID", 0), 0, oPosMem.get_lProp("TargetWarehouseID", 0));

					// Missing = BaseQuantity - target stock + other open quantity, floored at 0,
					// for example 10 - 8 + 3 = 5.
					cQuantityStored = oPosMem.get_cProp("BaseQuantity", decimal.Zero) - cQuantityStored + cOrderNotStoredQuantity;
					if (cQuantityStored < decimal.Zero) cQuantityStored = decimal.Zero;
					TalsaLor.Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oClientInfo, cQuantityStored, oPosMem.get_sProp("Unit", ""), oPosMem.get_lProp("ProductID", 0), ref cQuantityMaxStored);

					if (cQuantityMaxStored < oPosMem.get_cProp("EditQuantity", decimal.Zero))
					{
						oPosMem.set_Prop("EditQuantity", cQuantityMaxStored);
						oPosMem.set_Prop("EditBaseQuantity", cQuantityStored);
					}
				}
			}



			sSql = "";
			sFields = "";
			sValues = "";
			// Holds the stored Quantity of an existing position (0 for a new one) as the base of
			// the planning delta.
			decimal cOldBaseQuantity = 0;
			if (bNew)
			{
				Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrderPos", "1=2", "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
				DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oPosMem, rs, "", ref sFields, ref sValues);

				sSql = "INSERT INTO tdExternalProductionOrderPos(" + sFields + ") VALUES(" + sValues + ")";
				DataMethods2.glDBExecute(oClientInfo, sSql);
			}
			else
			{
				Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdExternalProductionOrderPos", "OrderPosID=" + oPosMem.get_lProp("OrderPosID", 0).ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
				if (!rs.EOF)
					cOldBaseQuantity = rs.get_Item("Quantity").cValue;
				DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oPosMem, rs, "", ref sFields);
				if (sFields.bIsNotNullOrEmpty())
					DataMethods2.glDBUpdate(oClientInfo, "tdExternalProductionOrderPos", sFields, "OrderPosID=" + oPosMem.get_lProp("OrderPosID", 0).ToString());
			}




			Boolean bPPSNoPlanningExternalOrders;
			// Planning continues only when this cached PPS property reads true; otherwise the
			// method ends after writing the position.
			bPPSNoPlanningExternalOrders = DataMethods.gsGetDBValueCache(oClientInfo, "PropertyValue", "tdPPSGeneralProperties", "PropertyName='PPSNoPlanningExternalOrders'", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault).gbCBool();
			if (!bPPSNoPlanningExternalOrders)
				return true;

			int lPlanningID;

			lPlanningID = DataMethods.glGetDBValue(oClientInfo, "PlanningID", "tdProductPlanning", "OrderPosID=" + oPosMem.get_lProp("OrderPosID", 0).ToString() + " and PlanningType=5", 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			if (lPlanningID == 0)
			{
				// No planning row is created when nothing remains undelivered (BaseQuantity -
				// DeliveryBaseQuantity <= 0) or when the order is completed.
				if (DataMethods.gcGetDBValue(oClientInfo, "BaseQuantity-DeliveryBaseQuantity", "tdExternalProductionOrderPos", "OrderPosID=" + oPosMem.get_lProp("OrderPosID", 0).ToString(), decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceDefault) <= decimal.Zero)
					return true;
				else if (DataMethods.gsGetDBValueCache(oClientInfo, "Completed", "tdExternalProductionOrders", "OrderID=" + lExternalProductionOrderID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceDefault).gbCBool())
					return true;

				lPlanningID = RecordID.glGetNextRecordID(oClientInfo, "tdProductPlanning");
				// The new row plans the full BaseQuantity on the purchase order's delivery date.
				sSql = "INSERT INTO tdProductPlanning(PlanningID,OrderPosID,PlanningType,"
						+ "DivisionNr,ProductID,DeliveryDate,Quantity,MainPosID,VariantID,ProjectID)"
						+ "VALUES(" + lPlanningID.ToString() + ","
						+ oPosMem.get_lProp("OrderPosID", 0).ToString() + ",5,"
						+ oPurchaseOrder.oMember.get_lProp("DivisionNr", 0).ToString() + ","
						+ oPPSOrderPos.oMember.get_lProp("ReferenceKeyID").ToString() + ","
						+ DataTools.gsDate2Sql(oPurchaseOrder.oMember.get_dtProp("DeliveryDate")) + ","
						+ DataTypeFunctions.Str(oPosMem.get_cProp("BaseQuantity", decimal.Zero)) + ",0,"
						+ oPPSOrderPos.oMember.get_lProp("ReferenceKeyVariantID").ToString() + ","
						+ oPurchaseOrder.oMember.get_lProp("ProjectID", 0).ToString() + ")";
				DataMethods2.glDBExecute(oClientInfo, sSql);
			}
			else
			{
				// An existing row moves by the change in quantity and is deleted only when it ends
				// below 0.
				sSql = "Quantity=Quantity + " + DataTypeFunctions.Str(oPosMem.get_cProp("BaseQuantity", decimal.Zero) - cOldBaseQuantity);
				DataMethods2.glDBUpdate(oClientInfo, "tdProductPlanning",
						sSql,
						"PlanningID=" + lPlanningID.ToString());


				DataMethods2.glDBDelete(oClientInfo, "tdProductPlanning", "Quantity<0 and PlanningID=" + lPlanningID.ToString());
			}
			return true;
		}

		/// <summary>
		/// Books a removal of cQuantity from lWarehouseID as a movement type 16 position into the
		/// stock session that owns stock position lPosID, and returns the new position's PosID, or
		/// 0 with the reason in oClientInfo.oErrors. The removed amount is accumulated per external
		/// position and original stock position in tdExternalProductionMovePos. PPS-linked
		/// positions also get journal and cost rows as in glSaveStock. No transaction is opened
		/// here.
		/// </summary>
		public static Int32 glRemoveMovement(ClientInfo oClientInfo, Int32 lOrderPosID, Int32 lPosID, Int32 lProductID, Int32 lWarehouseID, Decimal cQuantity, String sUnit, DateTime dtMovementDate, String sVariantInfo)
		{
			Int32 lSessionID;
			TalsaLor.Stock.StockMain.StockSessionPos oPos;
			Boolean bSavePosResult;
			Boolean bVariant;
			String sSQL;

			QueryParams qp = new QueryParams();

			qp.AddParam("PosID", lPosID);
			qp.AddParam("ProductID", lProductID);
			qp.AddParam("OrderPosID", lOrderPosID);
			qp.AddParam("Quantity", cQuantity);
			
			// The target session is the one that already holds stock position lPosID; without it
			// nothing is booked.
			lSessionID = DataMethods.glGetDBValuePQ(oClientInfo, "SessionID", "tdStockSessionPos", "PosID=@PosID", qp, 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);

			if (lSessionID == 0)
			{
				oClientInfo.oErrors.bAdd("Lagersitzung unbekannt");
				return 0;
			}

			oPos = new TalsaLor.Stock.StockMain.StockSessionPos();
			oPos.oProperties.set_Prop("SessionID", lSessionID);
			oPos.oProperties.set_Prop("ProductID", lProductID);
			oPos.oProperties.set_Prop("SourceWarehouseID", lWarehouseID);
			oPos.oProperties.set_Prop("TargetWarehouseID", 0);
			oPos.oProperties.set_Prop("Quantity", cQuantity);
			oPos.oProperties.set_Prop("Unit", sUnit);
			oPos.oProperties.set_Prop("EditDate", oClientInfo.oClientProperties.dtBookingDate);
			oPos.oProperties.set_Prop("MovementDate", dtMovementDate);
			// No reference tag is set, so gbDeleteExternalProductionOrder does not reverse
			// counters for this position.
			oPos.oProperties.set_Prop("ReferenceInfo", 0);
			oPos.oProperties.set_Prop("ReferenceEntity", "");

			oPos.oProperties.set_Prop("PosState", 0);
			oPos.oProperties.set_Prop("MovementType", 16);

			// sVariantInfo is attached only for products with rows in tdProductDimensions.
			bVariant = DataMethods.gbDBExistsPQ(oClientInfo, "DimensionID", "tdProductDimensions", "ProductID=@ProductID", qp, 
				PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			if (bVariant)
				oPos.oProperties.set_Prop("ProductInfo", sVariantInfo);

			// Cleared so the failure check below can tell whether the save added its own error.
			oClientInfo.oErrors.bClear();

			bSavePosResult = oPos.bSavePositionDirect(oClientInfo, lSessionID, TalsaLor.Stock.StockMovement.PublicEnums.wfEnumStockProcessModes.wfsProcessAll);

			if (bSavePosResult)
			{
				if (oPos.oProperties.get_lProp("PosID", 0) != 0)
				{
					qp.AddParam("SessionPosID", oPos.oProperties.get_lProp("PosID", 0));
					// Keyed by the original lPosID, not the new position, so repeated removals add
					// up: 2 and then 3 give RemovedQuantity 5.
					if (DataMethods.gbDBExistsPQ(oClientInfo, "OrderPosID", "tdExternalProductionMovePos",
									"OrderPosID=@OrderPosID AND PosID=@PosID", qp, PublicEnums.wfEnumDataSources.wfDataSourceDefault))
					{
						DataMethods2.glDBUpdatePQ(oClientInfo, "tdExternalProductionMovePos", 
												"RemovedQuantity=RemovedQuantity+@Quantity",
												"OrderPosID=@OrderPosID AND PosID=@PosID", qp);
					}
					else
					{
						sSQL = "INSERT tdExternalProductionMovePos(OrderPosID,PosID,RemovedQuantity) VALUES(@OrderPosID,@PosID,@Quantity)";
						DataMethods2.glDBExecutePQ(oClientInfo, sSQL, qp);
					}

					Recordset rsOrderPos;

					rsOrderPos = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdExternalProductionOrderPos", "OrderPosID=@OrderPosID", qp, "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
					if (!rsOrderPos.EOF && rsOrderPos.get_Item("PPSOrderPosID").lValue > 0)
					{
						qp.AddParam("PPSOrderPosID", rsOrderPos.get_Item("PPSOrderPosID").lValue);

						int lPPSJournalID, lPPSOrderID;
						lPPSOrderID = DataMethods.glGetDBValuePQ(oClientInfo, "PPSOrderID", "tdPPSOrderPositions", "PPSOrderPosID=@PPSOrderPosID", qp, 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
						// Shares the cached journal per PPS order with glSaveStock, creating and
						// caching one on first use.
						lPPSJournalID = oClientInfo.oSessionCache.glGetValue("PPS", "CurrentJournal_" + lPPSOrderID.ToString(), "JournalID", 0);
						if (lPPSJournalID == 0)
						{
							lPPSJournalID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSJournals");
							DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdPPSJournalOrderStates(PPSJournalID,PPSOrderID,State4,ChangeUser,ChangeDate)" +
																		  "VALUES(" +
																		  lPPSJournalID.ToString() + "," +
																		  lPPSOrderID.ToString() + ",-1," +
																		  oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," +
																		  "GETDATE())");
							oClientInfo.oSessionCache.gbSetValue("PPS", "CurrentJournal_" + lPPSOrderID.ToString(), "JournalID", lPPSJournalID);
						}

						// Price and removed quantity are read for the new stock position
						// (SessionPosID).
						decimal cPrice = DataMethods.gcGetDBValuePQ(oClientInfo, "Price", "tdStockSessionPos", "PosID=@SessionPosID", qp, decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
						decimal cRemovedQuantity = DataMethods.gcGetDBValuePQ(
							oClientInfo, "SUM(QuantityRemoved)", "tdStockJournalMain", "PosID=@SessionPosID",
							qp, decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceDefault);

						int lMainVariantID = TalsaLor.Stock.StockVariants.StockVariant.glGetMainVariantID(oClientInfo, rsOrderPos.get_Item("ProductID").lValue, rsOrderPos.get_Item("VariantID").lValue);

						mbInsertPPSCostInformation(oClientInfo, 1, lPPSOrderID, rsOrderPos.get_Item("PPSOrderPosID").lValue, lPPSJournalID,
							DataMethods.glGetDBValuePQ(oClientInfo, "CostTypeID", "tdPPSOrderCalculation", "PPSOrderPosID=@PPSOrderPosID AND PPSJournalID=0", qp, 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault),
							cPrice, oPos.oProperties.get_cProp("Quantity", decimal.Zero), 0, 0);

						mbInsertPPSJournalStock(oClientInfo, lPPSJournalID, oPos.oProperties.get_lProp("PosID", 0), lPPSOrderID, rsOrderPos.get_Item("PPSOrderPosID").lValue,
								oPos.oProperties.get_lProp("ProductID", 0), lMainVariantID, oPos.oProperties.get_cProp("Quantity", decimal.Zero),
								oPos.oProperties.get_sProp("Unit", ""), cPrice, cRemovedQuantity);
					}
				}
			}
			else
				oPos.bRemovePositionDirect(oClientInfo);

			if (!bSavePosResult)
			{
				// Adds a generic message only when the save left none, then returns 0.
				if (oClientInfo.oErrors.lCount() == 0)
					oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Fehler bei Lagerbuchung"), "", PublicEnums.wfEnumErrorTypes.wfErrorTypeError, 0);
			
				return 0;
			}

			return oPos.oProperties.get_lProp("PosID", 0);
		}

		/// <summary>
		/// Builds the variant XML from the source warehouse.
		/// </summary>
		private static String msGetStockVariantXml(ClientInfo oClientInfo, Recordset rsPos, bool bOnlyConfigs)
		{
			Boolean bTarget = false;
			return msGetStockVariantXml(oClientInfo, rsPos, bOnlyConfigs,ref bTarget);
		}

		/// <summary>
		/// Returns variant XML for a position row. If the row already carries ProductInfo XML that
		/// loads, it is reused with its Quantity node set to EditQuantity, and bOnlyConfigs returns
		/// just the Configs node when present. Otherwise it builds a VariantInfo from the product
		/// record with MainVariantID set to the row's VariantID. Returns "" when the product is
		/// missing. bTarget chooses TargetWarehouseID over WarehouseID and is only read.
		/// </summary>
		private static String msGetStockVariantXml(ClientInfo oClientInfo, Recordset rsPos, bool bOnlyConfigs, ref bool bTarget)
		{
			TalsaLor.Stock.StockVariants.VariantInfo oVariant;
			Recordset rs;
			Boolean bHasVariants = false;
			Boolean bHasSerialNumbers = false;
			if (rsPos.get_Item("ProductInfo").sValue.bIsNotNullOrEmpty())
			{
				XmlDocument doc = new XmlDocument();
				// XML that does not load falls through to building fresh XML from product data.
				if (doc.loadXML(rsPos.get_Item("ProductInfo").sValue))
				{
					// Only an existing Quantity node is updated; none is added.
					XmlNode val = doc.documentElement.selectSingleNode("Quantity");
					if (val != null)
						val.text = rsPos.get_Item("EditQuantity").sValue;
					if (bOnlyConfigs)
					{
						val = doc.documentElement.selectSingleNode("Configs");
						// Without a Configs node, the whole document is returned even when only
						// configs were asked for.
						if (val != null)
							return val.xml;
					}
					return doc.xml;
				}
			}

			rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProducts", "ProductID=" + rsPos.get_Item("ProductID").lValue.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			if (rs.EOF)
				return "";

			TalsaLor.Stock.StockMain.StockProductInfo.gbGetVariantInfo(oClientInfo, rsPos.get_Item("ProductID").lValue,  ref bHasVariants, ref bHasSerialNumbers);

			oVariant = new TalsaLor.Stock.StockVariants.VariantInfo();

			oVariant.oMember.set_Prop("ProductID", rsPos.get_Item("ProductID").lValue);
			oVariant.oMember.set_Prop("ProductNumber", rs.get_Item("ProductNumber").sValue);
			oVariant.oMember.set_Prop("Matchcode", rs.get_Item("Matchcode").sValue);
			oVariant.oMember.set_Prop("Quantity", rsPos.get_Item("EditQuantity").cValue);
			oVariant.oMember.set_Prop("Unit", rsPos.get_Item("Unit").sValue);
			oVariant.oMember.set_Prop("UnitDecimals", 0);
			oVariant.oMember.set_Prop("HasVariants", DataTypeFunctions.glCInt(bHasVariants));
			oVariant.oMember.set_Prop("HasSerialNumbers", DataTypeFunctions.glCInt(bHasSerialNumbers));
			if(!bTarget)
			oVariant.oMember.set_Prop("WarehouseID", rsPos.get_Item("WarehouseID").lValue);
			else
				oVariant.oMember.set_Prop("WarehouseID", rsPos.get_Item("TargetWarehouseID").lValue);
			oVariant.oMember.set_Prop("AddQuantity", DataTypeFunctions.glCInt(false));
			oVariant.oMember.set_Prop("DisableSerialNumbers", DataTypeFunctions.glCInt(false));
			oVariant.oMember.set_Prop("ShowAllVariants", DataTypeFunctions.glCInt(true));
			oVariant.oMember.set_Prop("ShowSingle", DataTypeFunctions.glCInt(true));
			oVariant.oMember.set_Prop("MainVariantID", rsPos.get_Item("VariantID").lValue);

			// Line breaks are removed from the generated XML.
			return StringFunctions.Replace(oVariant.sXML(bOnlyConfigs), StringFunctions.vbCrLf(), "", true);
		}

		/// <summary>
		/// Writes one tdPPSJournalStocks row for a stock position, then one
		/// tdPPSJournalStockVariants row per warehouse journal entry of that position with its
		/// VariantID and QuantityRemoved, and one tdPPSJournalStockSerialNumbers row per IdentGroup
		/// of that entry. WarehouseID and IsReplacement are written as 0. Exceptions are turned
		/// into an error entry and false, and rows already inserted stay.
		/// </summary>
		private static bool mbInsertPPSJournalStock(ClientInfo oClientInfo, int lPPSJournalID, int lStockPosID, int lPPSOrderID, int lPPSOrderPosID, int lProductID, int lMainVariantID, decimal cQuantity, string sUnit, decimal cPrice, decimal cBaseQuantity)
		{

			try
			{
				int lPPSJournalStockPosID;

				lPPSJournalStockPosID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSJournalStocks");
				string sSQL;

				sSQL = "INSERT INTO tdPPSJournalStocks(PPSJournalStockPosID,PPSJournalID,StockPosID,PPSOrderID,PPSOrderPosID,ProductID,MainVariantID,Quantity,Unit,WarehouseID,Price,BaseQuantity,IsReplacement)" +
							"VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$,$10$,$11$,$12$,$13$)";
				// "$1$" is not a substring of "$10$" to "$13$", so the order of these replacements
				// does not change the result.
				sSQL = StringFunctions.Replace(sSQL, "$1$", lPPSJournalStockPosID, true);
				sSQL = StringFunctions.Replace(sSQL, "$2$", lPPSJournalID, true);
				sSQL = StringFunctions.Replace(sSQL, "$3$", lStockPosID, true);
				sSQL = StringFunctions.Replace(sSQL, "$4$", lPPSOrderID, true);
				sSQL = StringFunctions.Replace(sSQL, "$5$", lPPSOrderPosID, true);
				sSQL = StringFunctions.Replace(sSQL, "$6$", lProductID, true);
				sSQL = StringFunctions.Replace(sSQL, "$7$", lMainVariantID, true);
				sSQL = StringFunctions.Replace(sSQL, "$8$", cQuantity.gs2Sql(), true);
				sSQL = StringFunctions.Replace(sSQL, "$9$", sUnit.gs2Sql(), true);
				sSQL = StringFunctions.Replace(sSQL, "$10$", 0, true);
				sSQL = StringFunctions.Replace(sSQL, "$11$", cPrice.gs2Sql(), true);
				sSQL = StringFunctions.Replace(sSQL, "$12$", cBaseQuantity.gs2Sql(), true);
				sSQL = StringFunctions.Replace(sSQL, "$13$", 0, true);
				DataMethods2.glDBExecute(oClientInfo, sSQL);

				// Columns are read by index: 0 is VariantID, 1 is QuantityRemoved and 2 is
				// JournalWarehouseID, as selected here.
				FastRecordset rs = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "sjw.VariantID,sjw.QuantityRemoved,sjw.JournalWarehouseID",
																				"tdStockJournalMain sjm INNER JOIN tdStockJournalWarehouse sjw ON sjm.JournalMainID=sjw.JournalMainID",
																				"sjm.PosID=@PosID", new QueryParams("PosID", lStockPosID), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
				while (!rs.EOF)
				{
					int lPPSJournalStockPosVariantID;

					lPPSJournalStockPosVariantID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSJournalStockVariants");
					sSQL = "INSERT INTO tdPPSJournalStockVariants(PPSJournalStockPosVariantID,PPSJournalStockPosID,PPSJournalID,VariantID,Quantity)VALUES($1$,$2$,$3$,$4$,$5$)";
					sSQL = StringFunctions.Replace(sSQL, "$1$", lPPSJournalStockPosVariantID, true);
					sSQL = StringFunctions.Replace(sSQL, "$2$", lPPSJournalStockPosID, true);
					sSQL = StringFunctions.Replace(sSQL, "$3$", lPPSJournalID, true);
					sSQL = StringFunctions.Replace(sSQL, "$4$", rs[0].lValue, true);
					sSQL = StringFunctions.Replace(sSQL, "$5$", rs[1].cValue.gs2Sql(), true);
					DataMethods2.glDBExecute(oClientInfo, sSQL);

					// Serial numbers are found per warehouse journal row and attached to the
					// variant row just inserted.
					FastRecordset rsSNos = DataMethods.gfrsGetFastRecordsetPQ(oClientInfo, "IdentGroup","tdStockJournalSerialNumbers", "JournalWarehouseID=@JournalWarehouseID", 
						new QueryParams("JournalWarehouseID", rs[2].lValue), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
					while (!rsSNos.EOF)
					{
						sSQL = "INSERT INTO tdPPSJournalStockSerialNumbers(PPSJournalStockPosVariantID,IdentGroup)VALUES(" + lPPSJournalStockPosVariantID.ToString() + "," + rsSNos[0].lValue.ToString() + ")";
						DataMethods2.glDBExecute(oClientInfo, sSQL);
						rsSNos.MoveNext();
					}
					rs.MoveNext();
				}
				return true;
			}
			catch (Exception ex)
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "unbekannter Fehler bei dem Setzen der Kalkulationseinträge:") + ex.Message);
				return false;
			}


		}
		/// <summary>
		/// Inserts one tdPPSOrderCalculation row with a new ID and the given values; callers in
		/// this class pass record type 1 and 0 for resource and sub type. These are the rows with
		/// PPSJournalID &gt; 0 that gbDeleteExternalProductionOrder removes. Exceptions become an
		/// error entry and false.
		/// </summary>
		private static bool mbInsertPPSCostInformation(ClientInfo oClientInfo, int lRecordTypeID, int lPPSOrderID, int lPPSOrderPosID, int lPPSJournalID, int lCostTypeID,
										decimal cCostValue, decimal cQuantity, int lResourceID, int lRecordTypeSubID)
		{
			try
			{
				int lPPSOrderCalculationID;
				lPPSOrderCalculationID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSOrderCalculation");
				string sSQL;

				sSQL = "INSERT tdPPSOrderCalculation (PPSOrderCalculationID,RecordTypeID,PPSOrderID,PPSOrderPosID,PPSJournalID,CostTypeID,CostValue,Quantity,ResourceID,RecordTypeSubID) VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$,$10$)";
				sSQL = StringFunctions.Replace(sSQL, "$1$", lPPSOrderCalculationID, true);
				sSQL = StringFunctions.Replace(sSQL, "$2$", lRecordTypeID, true);
				sSQL = StringFunctions.Replace(sSQL, "$3$", lPPSOrderID, true);
				sSQL = StringFunctions.Replace(sSQL, "$4$", lPPSOrderPosID, true);
				sSQL = StringFunctions.Replace(sSQL, "$5$", lPPSJournalID, true);
				sSQL = StringFunctions.Replace(sSQL, "$6$", lCostTypeID, true);
				sSQL = StringFunctions.Replace(sSQL, "$7$", DataTypeFunctions.Str(cCostValue), true);
				sSQL = StringFunctions.Replace(sSQL, "$8$", DataTypeFunctions.Str(cQuantity), true);
				sSQL = StringFunctions.Replace(sSQL, "$9$", lResourceID, true);
				sSQL = StringFunctions.Replace(sSQL, "$10$", lRecordTypeSubID, true);
				DataMethods2.glDBExecute(oClientInfo, sSQL);
				return true;
			}
			catch (Exception ex)
			{
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "unbekannter Fehler bei dem Setzen der Kalkulationseinträge:") + ex.Message);
				return false;
			}


		}
		/// <summary>
		/// Builds the variant ID of lProductID from another variant. For each mandatory dimension
		/// of the product, it takes the value from lComponentVariantID's dimension combination,
		/// falling back to lStandardVariantID's, and throws when neither has one. The pieces
		/// "DimensionID-DimensionValueID" are joined with "_" in the order of the mandatory
		/// dimension rows, for example "3-17_5-42", and glSetVariantID turns that string into the
		/// returned ID.
		/// </summary>
		private static int mlGetVariantID(ClientInfo oClientInfo, int lComponentVariantID,int lProductID,int lStandardVariantID)
		{

			Recordset rsComponent, rsProdukt, rsStandard;
			String sVariantID = "";
			rsComponent = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDimensionCombinations", "VariantID=" + lComponentVariantID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			rsProdukt = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdProductDimensions pd INNER JOIN tdDimensions d ON pd.DimensionID=d.DimensionID", "d.Mandetory=-1 AND pd.ProductID=" + lProductID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			rsStandard = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdDimensionCombinations", "VariantID=" + lStandardVariantID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
			while (!rsProdukt.EOF)
			{
				// Both combination recordsets are rewound for every dimension, because the break
				// leaves them part way through.
				rsComponent.MoveFirst();
				String sDimensionItem="";
				while (!rsComponent.EOF)
				{
					if (rsComponent.get_Item("DimensionID").lValue == rsProdukt.get_Item("DimensionID").lValue)
					{
						sDimensionItem = rsComponent.get_Item("DimensionID").lValue.ToString() + "-" + rsComponent.get_Item("DimensionValueID").lValue.ToString();
						break;
					}
					rsComponent.MoveNext();
				}
				if (String.IsNullOrEmpty(sDimensionItem))
				{
					rsStandard.MoveFirst();
					while (!rsStandard.EOF)
					{
						if (rsStandard.get_Item("DimensionID").lValue == rsProdukt.get_Item("DimensionID").lValue)
						{
							sDimensionItem = rsStandard.get_Item("DimensionID").lValue.ToString() + "-" + rsStandard.get_Item("DimensionValueID").lValue.ToString();
							break;
						}
						rsStandard.MoveNext();
					}
					
				}
				// The exception is not caught here or in mbCreateExternalPosFromComponent, so it
				// leaves the position build.
				if (String.IsNullOrEmpty(sDimensionItem))
					throw new dorrador.Sys.Tools.wfSysException(Dictionary.gsTranslate(oClientInfo, "Es konnte keine Korrekte Dimensionswertzuordnung bestimmt werden."));

				if (String.IsNullOrEmpty(sVariantID))
					sVariantID = sDimensionItem;
				else
					sVariantID += "_" + sDimensionItem;
				rsProdukt.MoveNext();
			}

			return TalsaLor.Stock.StockVariants.StockVariant.glSetVariantID(oClientInfo, lProductID, sVariantID);
		}
	/// <summary>
	/// Creates or updates one follow-up assignment between a produced item (the add side) and a
	/// consumed item (the remove side), keyed by main position and the seven IDs. An existing row
	/// gets the new QuantityRemove, and its linked device part assignment gets the same quantity
	/// when it is positive. A new row is inserted and, for a serial-numbered device product, a
	/// device and part assignment are created and linked. Rows left with QuantityRemove 0 are then
	/// deleted with their device part assignments. Returns false with an error entry on failure.
	/// </summary>
	public static Boolean gbSetFollowUpAssignment(ClientInfo oClientInfo,int lPurchaseOrderMainPosID,int lAddPosProductID,int lAddPosVariantID,int lAddPosIdentGroup, int lRemovePosProductID,int lRemovePosVariantID,int lRemovePosIdentGroup,decimal cQuantityRemove)
	{
	try
	{
	String sSql=null;
	String sWhere=null;
	Boolean bHasProductDimensions = false;
	bHasProductDimensions = DataMethods.gbDBExists(oClientInfo, "DimensionID", "tdProductDimensions", "ProductID=" + lAddPosProductID.ToString(), PublicEnums.wfEnumDataSources.wfDataSourceDefault);
	// A product with dimensions needs a variant or an ident group on the add side; the
	// non-short-circuit & gives the same result as && here.
	if(bHasProductDimensions & lAddPosVariantID==0 & lAddPosIdentGroup==0)
	{
	oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte wählen Sie eine Variante des produzierten Artikels. Die Zuordnung kann nicht erstellt werden."));
		return false;
	}
	sWhere="PurchaseOrderMainPosID=$1$ and AddPosProductID=$2$ and AddPosVariantID=$3$ and AddPosIdentGroup=$4$ and RemovePosProductID=$5$ and RemovePosVariantID=$6$ and RemovePosIdentGroup=$7$";
	// Placeholders are replaced one by one; "$1$" does not occur inside any other placeholder, so
	// the order does not matter.
	sWhere=StringFunctions.Replace(sWhere, "$1$",lPurchaseOrderMainPosID, true);
	sWhere=StringFunctions.Replace(sWhere, "$2$",lAddPosProductID, true);
	sWhere=StringFunctions.Replace(sWhere, "$3$",lAddPosVariantID, true);
	sWhere=StringFunctions.Replace(sWhere, "$4$",lAddPosIdentGroup, true);
	sWhere=StringFunctions.Replace(sWhere, "$5$",lRemovePosProductID, true);
	sWhere=StringFunctions.Replace(sWhere, "$6$",lRemovePosVariantID, true);
	sWhere=StringFunctions.Replace(sWhere, "$7$",lRemovePosIdentGroup, true);

	if(DataMethods.gbDBExists(oClientInfo,"PurchaseOrderMainPosID","tdExternalProductionFollowUpAssignments",sWhere,PublicEnums.wfEnumDataSources.wfDataSourceDefault))
	{ 
	DataMethods2.glDBUpdate(oClientInfo,"tdExternalProductionFollowUpAssignments","QuantityRemove="+DataTypeFunctions.gcCCur(cQuantityRemove).ToString(),sWhere);
		int lAssignmentID = DataMethods.glGetDBValue(oClientInfo, "DevicePartAssignmentID", "tdExternalProductionFollowUpAssignments", sWhere, 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
		// The device part quantity is updated only when an assignment is linked and the new
		// quantity is positive.
		if (lAssignmentID > 0 & cQuantityRemove > 0)
			DataMethods2.glDBUpdate(oClientInfo, "tdDevicePartAssignments", "Quantity=" + DataTypeFunctions.gcCCur(cQuantityRemove).ToString(), "AssignmentID=" + lAssignmentID.ToString());
	}
	else
	{
	sSql = "INSERT tdExternalProductionFollowUpAssignments(PurchaseOrderMainPosID,AddPosProductID,AddPosVariantID,AddPosIdentGroup,RemovePosProductID,RemovePosVariantID,RemovePosIdentGroup,QuantityRemove) VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$)";
	sSql=StringFunctions.Replace(sSql, "$1$",lPurchaseOrderMainPosID, true);
	sSql=StringFunctions.Replace(sSql, "$2$",lAddPosProductID, true);
	sSql=StringFunctions.Replace(sSql, "$3$",lAddPosVariantID, true);
	sSql=StringFunctions.Replace(sSql, "$4$",lAddPosIdentGroup, true);
	sSql=StringFunctions.Replace(sSql, "$5$",lRemovePosProductID, true);
	sSql=StringFunctions.Replace(sSql, "$6$",lRemovePosVariantID, true);
	sSql=StringFunctions.Replace(sSql, "$7$",lRemovePosIdentGroup, true);
	sSql=StringFunctions.Replace(sSql, "$8$",DataTypeFunctions.Str(cQuantityRemove), true);
	DataMethods2.glDBExecute(oClientInfo,sSql);

	// Device tracking starts only for an add-side ident group, a product dimension with IsDevice =
	// -1 and a non-empty serial number for that ident group, product, variant and dimension.
	if(lAddPosIdentGroup>0)
	{
	int lDeviceDimensionID = DataMethods.glGetDBValue(oClientInfo, "d.DimensionID", "tdProductDimensions pd INNER JOIN tdDimensions d on pd.DimensionID=d.DimensionID", "Productid=" + lAddPosProductID.ToString() + " And IsDevice=-1", 0, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
		if (lDeviceDimensionID > 0)
		{
		String sSerialNumber = DataMethods.gsGetDBValue(oClientInfo, "SerialNumber", "tdSerialNumbers", "IdentGroup=" + lAddPosIdentGroup.ToString() + " AND ProductID=" + lAddPosProductID.ToString() + " AND VariantID=" + lAddPosVariantID.ToString() + " AND DimensionID=" + lDeviceDimensionID.ToString(), "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);
		if (!String.IsNullOrEmpty(sSerialNumber))
		{
			int lDeviceID = TalsaLor.CRM.Devices.DeviceTools.glCreateDevice(oClientInfo, lAddPosIdentGroup, lAddPosProductID, lAddPosVariantID, lDeviceDimensionID, sSerialNumber);
			int lDevicePartAssignmentID = 0;
			lDevicePartAssignmentID = TalsaLor.CRM.Devices.DeviceTools.glAssignPartToDevice(oClientInfo, lDeviceID, lRemovePosProductID, lRemovePosVariantID, lRemovePosIdentGroup, cQuantityRemove, oClientInfo.oClientProperties.dtBookingDate);
		// The assignment ID is stored on the follow-up row so later updates and deletes can find
		// it.
		if (lDevicePartAssignmentID > 0)
		DataMethods2.glDBUpdate(oClientInfo, "tdExternalProductionFollowUpAssignments", "DevicePartAssignmentID=" + lDevicePartAssignmentID.ToString(), sWhere);
		}
		}
	}
	}
	// Passing cQuantityRemove 0 removes the assignment. Device part assignments go first because
	// their delete reads the follow-up rows through a subquery.
	sWhere = sWhere + " and QuantityRemove=0";
	DataMethods2.glDBDelete(oClientInfo, "tdDevicePartAssignments", "AssignmentID IN (SELECT DevicePartAssignmentID FROM tdExternalProductionFollowUpAssignments WHERE " + sWhere + ")");
	DataMethods2.glDBDelete(oClientInfo,"tdExternalProductionFollowUpAssignments",sWhere);
	return true;
	}
	catch(Exception Ex)
	{
	oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Aktualisieren der Nachverfolgung ist ein Fehler aufgetreten:")+Ex.Message);
	return false;
	}
	}

	/// <summary>
	/// Deletes every follow-up assignment of a main purchase position, device part assignments
	/// first, because their delete finds them through the follow-up rows.
	/// </summary>
	public static Boolean gbFollowUpClearAssignment(ClientInfo oClientInfo,int lPurchaseOrderPosID,int lPurchaseOrderMainPosID)
	{
	try
	{
	DataMethods2.glDBDelete(oClientInfo, "tdDevicePartAssignments", "AssignmentID IN  (SELECT DevicePartAssignmentID FROM tdExternalProductionFollowUpAssignments  WHERE PurchaseOrderMainPosID=" + lPurchaseOrderMainPosID.ToString() + ")");
	DataMethods2.glDBDelete(oClientInfo,"tdExternalProductionFollowUpAssignments","PurchaseOrderMainPosID="+lPurchaseOrderMainPosID.ToString());
	return true;
	}
	catch(Exception Ex)
	{
	oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Aktualisieren der Nachverfolgung ist ein Fehler aufgetreten:")+Ex.Message);
	return false;
	}
	}
	/// <summary>
	/// Returns the position's InternalTurnover plus the value of the external order's positions,
	/// scaled to this purchase position. Each external position adds quantity * (position
	/// BaseQuantity / main position State1) * ValuationPrice. For example, State1 10, BaseQuantity
	/// 4, external quantity 20 and price 1.5 add 20 * 4 / 10 * 1.5 = 12.
	/// External_ModeStockInProducts decides the quantity column and whether a missing price is
	/// looked up.
	/// </summary>
	public static decimal gcGetStockValuationPrice(ClientInfo oClientInfo, Int32 lExtOrderID, TalsaLor.Purchase.Orders.PurchaseOrder oOrder, TalsaLor.Purchase.Orders.PurchaseOrderPos oPos)
    {
      QueryParams qp = new QueryParams();

      qp.AddParam("MainPosID", oPos.oMember.get_lProp("MainPosID", 0));
      qp.AddParam("ExtOrderID", lExtOrderID);

      int lExternal_ModeStockInProducts;

      lExternal_ModeStockInProducts = Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "External_ModeStockInProducts", 0, 0, 0);

      decimal cMainPosQuantity;

      // State1 of the main position is the divisor; when it is 0, no position adds anything and
      // only InternalTurnover is returned.
      cMainPosQuantity = DataMethods.gcGetDBValuePQ(oClientInfo, "State1", "tdPurchaseOrderMainPos", "MainPositionID=@MainPosID",
          qp, decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceDefault);

      decimal cMainPosBaseQuantity;

      cMainPosBaseQuantity = oPos.oMember.get_cProp("BaseQuantity", decimal.Zero);

      Recordset rsExternalOrderPos;

      rsExternalOrderPos = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdExternalProductionOrderPos", "OrderID=@ExtOrderID",
          qp, "", "", PublicEnums.wfEnumDataSources.wfDataSourceDefault);

      decimal cPositionPriceOverall;
      cPositionPriceOverall = 0;

      while (!rsExternalOrderPos.EOF)
      {
        if (cMainPosQuantity != decimal.Zero)
        {
          // Mode 1 replaces a zero ValuationPrice with the product's stock ValuationPrice for
          // variant 0. The value is written into the recordset field for the sum below, and this
          // method issues no database update for it.
          if (lExternal_ModeStockInProducts == 1)
          {
            if (rsExternalOrderPos.get_Item("ValuationPrice").cValue == decimal.Zero)
            {
              qp.AddParamLong("ProductID", rsExternalOrderPos.get_Item("ProductID").lValue);

              bool bIsProductDivisionDependent = DataMethods.gbGetDBValuePQ(oClientInfo, "DivisionDependency", "tdProducts", "ProductID=@ProductID", qp,
                  false, PublicEnums.wfEnumDataSources.wfDataSourceDefault);

              // A division-dependent product reads the price for the client's current division,
              // any other product for division 0.
              qp.AddParamLong("DivisionNr", BasicFunctions.IIf(bIsProductDivisionDependent, oClientInfo.oClientProperties.lDivisionNr, 0));

              rsExternalOrderPos.get_Item("ValuationPrice").Value = DataMethods.gcGetDBValuePQ(oClientInfo, "ValuationPrice",
                                                  "tdProductStockInfo", "ProductID=@ProductID AND VariantID=0 AND DivisionNr=@DivisionNr", qp,
                                                  decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceDefault);
            }
          }

          decimal cExternPosQuantity;

          cExternPosQuantity = rsExternalOrderPos.get_Item("Quantity").cValue;
          // Mode 0 values what was delivered and falls back to the planned Quantity while
          // DeliveryQuantity is still 0.
          if (lExternal_ModeStockInProducts == 0)
          {
            cExternPosQuantity = rsExternalOrderPos.get_Item("DeliveryQuantity").cValue;
            if (cExternPosQuantity == decimal.Zero)
              cExternPosQuantity = rsExternalOrderPos.get_Item("Quantity").cValue;
          }

          cPositionPriceOverall = cPositionPriceOverall + ((cExternPosQuantity * cMainPosBaseQuantity / cMainPosQuantity) * rsExternalOrderPos.get_Item("ValuationPrice").cValue);
        }

        rsExternalOrderPos.MoveNext();
      }

      // InternalTurnover is returned even when no external positions exist.
      return oPos.oMember.get_cProp("InternalTurnover", decimal.Zero) + cPositionPriceOverall;
    }
  }
}
