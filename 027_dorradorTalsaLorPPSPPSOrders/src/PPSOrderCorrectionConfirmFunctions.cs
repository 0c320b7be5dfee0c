/*
 * Manages a per-user scratch table, tsTempPPSConfirmStockCorrection, where the stock confirmations
 * (journal stock rows) of a PPS order can be corrected before they are applied.
 * gbCreatePPSOrderCorrectionEntries first clears the current user's rows for the order and its sub
 * orders. It then copies each matching journal stock row, with its variant and serial number data
 * serialized as VariantInfo XML. The variant helpers read, show and store VariantInfo for one
 * scratch row, and gbSetVariantInfo also rewrites that row's Quantity.
 * gbSubmitPPSOrderCorrectionEntries compares each scratch row with its journal row inside one
 * transaction and adjusts order position state, planning and movements, while
 * gbResetPositionRemoving takes back a single scratch row.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Stock.StockVariants;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
	/// <summary>
	/// Holder of static functions with no fields of its own. Scratch rows are tied to
	/// oClientInfo.oClientProperties.sCurrentUser through the UserInitials column, except where a
	/// row is looked up directly by TempPPSConfirmStockCorrectionID.
	/// </summary>
	public class PPSOrderCorrectionConfirmFunctions
	{
		/// <summary>
		/// create correction entries <br />
		/// a correction entry will be created for each PPSOrderPos
		/// </summary>
		/// <returns></returns>
		public static bool gbCreatePPSOrderCorrectionEntries(ClientInfo oClientInfo, int lPPSOrderID, int lPPSOrderPosID)
		{
			//delete existing entries
			if (!gbClearPPSOrderCorrectionEntries(oClientInfo, lPPSOrderID))
				return false;

			// Clearing first keeps repeated calls from stacking rows for the same journal entries.
			// The clear always covers the whole order and its sub orders, even when lPPSOrderPosID
			// limits the rows that are created.
			return mbCreateCorrectionEntries(oClientInfo, lPPSOrderID, lPPSOrderPosID);
		}

		/// <summary>
		/// deltee all Positions since delete is about PPSOrderID and PPSOrderPosID we can use it independently of other BusinessObjects
		/// </summary>
		/// <returns></returns>
		public static bool gbClearPPSOrderCorrectionEntries(ClientInfo oClientInfo, int lPPSOrderID)
		{
			// Delegates with bClearSubOrders set to true.
			return gbClearPPSOrderCorrectionEntries(oClientInfo, lPPSOrderID, true);
		}

		/// <summary>
		/// delete all correction entries for the specified job<br />
		/// optionnaly also the ones from subjobs
		/// </summary>
		/// <returns></returns>
		public static bool gbClearPPSOrderCorrectionEntries(ClientInfo oClientInfo, int lPPSOrderID, bool bClearSubOrders)
		{
			// The order is loaded here only so that its sub orders can be walked below.
			PPSOrder oOrder = new PPSOrder();
			oOrder.bLoad(oClientInfo, lPPSOrderID, false, false); //we don't need any positions

			//clear this order
			DataMethods2.glDBDelete(oClientInfo, "tsTempPPSConfirmStockCorrection", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " AND PPSOrderID=" + lPPSOrderID.ToString());

			// Recurses into every sub order returned by colSubOrders and passes bClearSubOrders on
			// unchanged, so the current user's rows are removed for the whole order tree.
			foreach (PPSOrder oSubOrder in oOrder.colSubOrders(oClientInfo, true))
				gbClearPPSOrderCorrectionEntries(oClientInfo, oSubOrder.lPPSOrderID, bClearSubOrders);

			// This overload has no failure path of its own and returns true.
			return true;
		}

		/// <summary>
		/// create corrections for all positions
		/// </summary>
		/// <returns></returns>
		public static bool gbSubmitPPSOrderCorrectionEntries(ClientInfo oClientInfo, int lPPSOrderID, int lPPSOrderPosID)
		{
			Recordset rsOld, rsNew;
			string sWhere;
			PPSOrderPos oOrderPos;
			PPSOrder oOrder;
			PPSOrderPositions oPositions = new PPSOrderPositions();

			// Limits the rows to the current user's scratch rows for this order. A lPPSOrderPosID
			// of 0 or less takes every position of the order.
			sWhere = "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
			sWhere = DataTools.gsClauseAnd(sWhere, "PPSOrderID=" + lPPSOrderID.ToString());
			if (lPPSOrderPosID > 0)
				sWhere = DataTools.gsClauseAnd(sWhere, "PPSOrderPosID=" + lPPSOrderPosID.ToString());
			// The scratch rows are read before the transaction starts. Each row is handled in
			// turn, and any failure rolls back the changes made for earlier rows as well.
			rsNew = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTempPPSConfirmStockCorrection", sWhere, "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

			try
			{
				oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

				// Each scratch row points through PPSJournalStockPosID at the journal stock row it
				// was copied from. That row, read fresh as rsOld, holds the quantity, unit,
				// warehouse and replacement flag still in effect, while rsNew holds the user's
				// edits.
				while (!rsNew.EOF)
				{
					//get a copy
					rsOld = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdPPSJournalStocks", "PPSJournalStockPosID=" + rsNew["PPSJournalStockPosID"].lValue.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

					// Position and order are loaded fresh for every scratch row, and a failed load
					// of either ends the submit with a rollback.
					oOrderPos = new PPSOrderPos();
					oOrder = new PPSOrder();
					if (!oOrderPos.bLoad(oClientInfo, rsNew["PPSOrderPosID"].lValue, false))
					{
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return false;
					}

					if (!oOrder.bLoad(oClientInfo, lPPSOrderID))
					{
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return false;
					}

					// DeliveryDate is set to the current time on the loaded position before the
					// position is handed to the state functions below.
					oOrderPos.oMember.set_Prop("DeliveryDate", DateTime.Now);

					// oPositions is reused across rows, so it is cleared first; the state calls
					// then touch only the current row's position.
					oPositions.bClear();
					oPositions.bAdd(oOrderPos, -1);

					// The old quantity is brought into the position's unit. It is first divided by
					// BaseComponentQuantity when that factor is non-zero, then converted from the
					// journal row's unit. For example, 10 with a factor of 2 becomes 5 before
					// conversion; a factor of 0 skips the division.
					decimal QuantityOld = rsOld["Quantity"].cValue;
					
					if (oOrderPos.oMember.get_cProp("BaseComponentQuantity", 0) != 0)
						QuantityOld = QuantityOld / oOrderPos.oMember.get_cProp("BaseComponentQuantity", 0);

					if (!Base.ProductUnits.ProductUnit.gbConvertUnitToUnit(oClientInfo, QuantityOld, rsOld["Unit"].sValue, rsOld["ProductID"].lValue, ref QuantityOld, oOrderPos.oMember.get_sProp("BaseUnit", ""), oOrderPos.oMember.get_sProp("PosUnit", "")))
					{
						// When the conversion fails, a translated error is queued for the caller
						// before the rollback.
						oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Basiseinheit kann nicht in Zieleinheit umgerechnet werden"));
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return false;
					}

					//check for changed replacement flag
					if (rsOld["IsReplacement"].lValue != rsNew["IsReplacement"].lValue)
					{
						// Runs when the replacement flag changed. If the old row was a
						// replacement, the old quantity is posted to state 4 and the moved goods'
						// journal is deleted. In the other direction the negative old quantity is
						// posted with the product type and the planning is adjusted. In both cases
						// the new flag is then written to the journal row.
						if (rsOld["IsReplacement"].bValue)
						{
							//subtract manual entered surplus amount
							if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientInfo, oOrder, oPositions, 4, QuantityOld, false, false))
							{
								oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
								return false;
							}
							//delete moved goods
							if(!PPSOrderConfirmStockFunctions.gbDeleteJournal(oClientInfo, rsNew["PPSJournalStockPosID"].lValue))
							{
								oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
								return false;
							}
						}
						else
						{
							//subtract manual entered surplus amount
							if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientInfo, oOrder, oPositions, 4, -QuantityOld, false, false, PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct, true))
							{
								oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
								return false;
							}
							// Planning gets the journal quantity as stored, without the
							// BaseComponentQuantity division or the unit conversion that
							// QuantityOld received.
							if (!PPSOrderProductPlannungFunctions.gbOrderPosChangeProductPlanning(oClientInfo, oOrderPos, rsOld["Quantity"].cValue, true))
							{
								oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
								return false;
							}
						}

						//update isreplacement
						DataMethods2.glDBUpdate(oClientInfo, "tdPPSJournalStocks", "IsReplacement=" + DataTypeFunctions.glCInt(rsNew["IsReplacement"].bValue).ToString(), "PPSJournalStockPosID=" + rsOld["PPSJournalStockPosID"].lValue.ToString());
					}

					// The new quantity gets the same division and conversion as the old one, so
					// the comparison below is made in the position's unit.
					decimal QuantityNew = rsNew["Quantity"].cValue;
					//check if we have changed the pos unit --> convert to pos unit to work on
					if (oOrderPos.oMember.get_cProp("BaseComponentQuantity", 0) != 0)
						QuantityNew = QuantityNew / oOrderPos.oMember.get_cProp("BaseComponentQuantity", 0);

					if (!Base.ProductUnits.ProductUnit.gbConvertUnitToUnit(oClientInfo, QuantityNew, rsNew["Unit"].sValue, rsNew["ProductID"].lValue, ref QuantityNew, oOrderPos.oMember.get_sProp("BaseUnit", ""), oOrderPos.oMember.get_sProp("PosUnit", "")))
					{
						oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Basiseinheit kann nicht in Zieleinheit umgerechnet werden"));
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return false;
					}

					//did we change the amount or unit or warehouse or variant
					if (QuantityOld != QuantityNew || rsOld["Unit"].sValue != rsNew["Unit"].sValue || rsOld["WarehouseID"].lValue != rsNew["WarehouseID"].lValue || !string.IsNullOrEmpty(rsNew["VariantInfo"].sValue))
					{
						// The enclosing block runs on a change of quantity, unit or warehouse, or
						// whenever the scratch row carries any VariantInfo. Inside it, only a
						// quantity change on a row that is not a replacement posts a state
						// difference.
						if (QuantityOld != QuantityNew && !rsNew["IsReplacement"].bValue)
						{
							// Only the difference is posted, never the full new quantity. For
							// example, old 5 and new 3 give -2, which is passed as 2 through the
							// overload with the product type and trailing true. Old 5 and new 8
							// give 3, which goes through the short overload.
							decimal cDifference = QuantityNew - QuantityOld;

							//only when quantity is changed we have to set a order pos state
							//#7320 bei der Aktualisierung der Fertigmeldung soll bei den Summenfeldern in der Auftragsposition nur die Differenz addiert werden

							if (cDifference < 0)
							{
								if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientInfo, oOrder, oPositions, 4, cDifference * -1
									, false, false, PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct, true))
								{
									oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
									return false;
								}
							}
							else
							{
								if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientInfo, oOrder, oPositions, 4, cDifference
									, false, false))
								{
									oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
									return false;
								}
							}
						}

						//update journal und movement entries and if necessary create new ones
						//do not create new entries for warehouse and variant changes
						if (!PPSOrderConfirmStockFunctions.gbChangeMovment(oClientInfo, rsNew["TempPPSConfirmStockCorrectionID"].lValue))
						{
							oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
							return false;
						}
					}

					rsNew.MoveNext();
				}

				// The commit happens once, after every scratch row has been processed; the scratch
				// rows themselves stay in the table.
				oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
			}
			catch
			{
				// Any exception, whether from a field read or from a helper, rolls back and
				// returns false without adding an error message.
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				return false;
			}

			return true;
		}

		/// <summary>
		/// create empty confirmations for the positions<br />
		/// also copy the varinatinfo
		/// </summary>
		/// <returns></returns>
		private static bool mbCreateCorrectionEntries(ClientInfo oClientInfo, int lPPSOrderID, int lPPSOrderPosID)
		{
			Recordset rsTemp;
			// Each journal stock row is joined with its stock session position to get
			// MovementDate. The result is ordered by that date, so scratch rows are created in
			// movement order.
			string sFrom = "tdPPSJournalStocks INNER JOIN tdStockSessionPos ON tdPPSJournalStocks.StockPosID=tdStockSessionPos.PosID";
			string sWhere;

			// A position id of 0 selects every journal row of the order. Any other value selects
			// only that position's rows, without checking the order id.
			if (lPPSOrderPosID == 0)
				sWhere = "PPSOrderID=" + lPPSOrderID.ToString();
			else
				sWhere = "PPSOrderPosID=" + lPPSOrderPosID.ToString();

			rsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "*", sFrom, sWhere, "", "tdStockSessionPos.MovementDate", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

			DynamicObject oProperties;

			// The filter 1=2 returns no rows; the empty recordset only supplies the table's column
			// layout to gbBuildInsertExpression.
			Recordset rsNewCorrectionEntry = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTempPPSConfirmStockCorrection", "1=2", "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

			while (!rsTemp.EOF)
			{
				// A new id is taken for every journal row, so each correction entry belongs to
				// exactly one journal stock row.
				int lTempPPSConfirmStockCorrectionID = RecordID.glGetNextRecordID(oClientInfo, "tsTempPPSConfirmStockCorrection");

				int lJournalStockPosID = rsTemp["PPSJournalStockPosID"].lValue;
				int lMainVariantID = rsTemp["MainVariantID"].lValue;
				int lProductID = rsTemp["ProductID"].lValue;
				decimal cQuantityRemoved = rsTemp["Quantity"].cValue;

				oProperties = new DynamicObject();
				oProperties.set_Prop("TempPPSConfirmStockCorrectionID", lTempPPSConfirmStockCorrectionID);
				oProperties.set_Prop("UserInitials", oClientInfo.oClientProperties.sCurrentUser);
				oProperties.set_Prop("PPSJournalStockPosID", lJournalStockPosID);
				oProperties.set_Prop("PPSOrderID", rsTemp["PPSOrderID"].lValue);
				oProperties.set_Prop("PPSOrderPosID", rsTemp["PPSOrderPosID"].lValue);
				oProperties.set_Prop("ProductID", lProductID);
				oProperties.set_Prop("MainVariantID", lMainVariantID);
				oProperties.set_Prop("Quantity", rsTemp["Quantity"].cValue);
				oProperties.set_Prop("Unit", rsTemp["Unit"].sValue);
				oProperties.set_Prop("WarehouseID", rsTemp["WarehouseID"].lValue);
				// VariantInfo starts empty and is filled below only when the journal row has
				// variant rows.
				oProperties.set_Prop("VariantInfo", "");
				// QuantityRemoved and UnitRemoved keep the journal's original quantity and unit.
				// Quantity and Unit start with the same values but are the fields that get edited,
				// and gbResetPositionRemoving later reads the removed pair.
				oProperties.set_Prop("QuantityRemoved", cQuantityRemoved);
				oProperties.set_Prop("UnitRemoved", rsTemp["Unit"].sValue);
				oProperties.set_Prop("MovementDate", rsTemp["MovementDate"].dtValue);
				oProperties.set_Prop("CorrectionDate", rsTemp["CorrectionDate"].dtValue);
				oProperties.set_Prop("CorrectionUser", rsTemp["CorrectionUser"].sValue);
				oProperties.set_Prop("IsReplacement", rsTemp["IsReplacement"].lValue);

				string sInsert = "", sValues = "";
				DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oProperties, rsNewCorrectionEntry, "", ref sInsert, ref sValues);
				// An empty insert expression ends the run with false. This method opens no
				// transaction, so rows already inserted for earlier journal entries stay.
				if (string.IsNullOrEmpty(sInsert) || string.IsNullOrEmpty(sValues))
					return false;

				DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tsTempPPSConfirmStockCorrection(" + sInsert + ")VALUES(" + sValues + ")");

				// The journal position's variant rows are gathered into one VariantInfo. Its total
				// Quantity is the journal quantity and its MainVariantID is the row's main
				// variant.
				Recordset rsVariants = DataMethods.grsGetDBRecordset(oClientInfo, "PPSJournalStockPosVariantID, PPSJournalStockPosID, PPSJournalID, VariantID, Quantity", "tdPPSJournalStockVariants", "PPSJournalStockPosID=" + lJournalStockPosID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

				if (!rsVariants.EOF)
				{
					VariantInfo oVariant = new VariantInfo();
					oVariant.oMember.set_Prop("MainVariantID", lMainVariantID);
					oVariant.oMember.set_Prop("Quantity", cQuantityRemoved);

					while (!rsVariants.EOF)
					{
						VariantInfoPos oVarPos = new VariantInfoPos();
						oVarPos.cQuantity = rsVariants["Quantity"].cValue;
						oVarPos.lVariantID = rsVariants["VariantID"].lValue;
						int lJournalPosVariantID = rsVariants["PPSJournalStockPosVariantID"].lValue;

						// Each variant position collects the IdentGroup of every serial number
						// booked against that variant row.
						Recordset rsSerialNs = DataMethods.grsGetDBRecordset(oClientInfo, "IdentGroup", "tdPPSJournalStockSerialNumbers", "PPSJournalStockPosVariantID=" + lJournalPosVariantID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

						while (!rsSerialNs.EOF)
						{
							oVarPos.IdentGroups.Add(rsSerialNs[0].lValue, "", -1, -1);
							rsSerialNs.MoveNext();
						}

						oVariant.VariantPositions.Add(oVarPos, "", -1, -1);
						rsVariants.MoveNext();
					}

					// The XML is written with gbUpdateMemo after the insert and replaces the empty
					// VariantInfo stored with the row.
					DataMethods2.gbUpdateMemo(oClientInfo, "tsTempPPSConfirmStockCorrection", "VariantInfo", oVariant.sXML(false), "TempPPSConfirmStockCorrectionID=" + lTempPPSConfirmStockCorrectionID.ToString());
				}

				rsTemp.MoveNext();
			}

			return true;
		}

		/// <summary>
		/// get variant info for a specified menge with the specified product id
		/// </summary>
		/// <returns></returns>
		public static string gsGetVariantInfo(ClientInfo oclientinfo, int lTempPPSConfirmStockCorrectionID, decimal cSetQuantity)
		{
			// Passing null makes the overload load the scratch row itself.
			return gsGetVariantInfo(oclientinfo, lTempPPSConfirmStockCorrectionID, cSetQuantity, null);
		}

		/// <summary>
		/// get variant info for a specified menge with the specified product id
		/// </summary>
		/// <returns></returns>
		public static string gsGetVariantInfo(ClientInfo oclientinfo, int lTempPPSConfirmStockCorrectionID, decimal cSetQuantity, Recordset rsTemp)
		{
			string sData = "";

			try
			{
				//get menge
				if (rsTemp == null)
					rsTemp = DataMethods.grsGetDBRecordset(oclientinfo, "VariantInfo,Quantity,ProductID,MainVariantID", "tsTempPPSConfirmStockCorrection", "TempPPSConfirmStockCorrectionID=" + lTempPPSConfirmStockCorrectionID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

				decimal cQuantity;

				if (!rsTemp.EOF)
				{
					// Stored VariantInfo is reused only when the requested quantity equals the
					// stored one exactly. Any other quantity, or a missing row, falls through to
					// building a default for cSetQuantity.
					if (rsTemp["Quantity"].cValue == cSetQuantity)
					{
						sData = rsTemp["VariantInfo"].sValue;
						cQuantity = rsTemp["Quantity"].cValue;
					}
					else
						cQuantity = cSetQuantity;
				}
				else
					cQuantity = cSetQuantity;

				if (sData.bIsNullOrEmpty())
				{
					int lProductID = rsTemp["ProductID"].lValue;
					int lMainVariantID = rsTemp["MainVariantID"].lValue;

					//is it a variant product?
					if (PPSOrderStockFunctions.glProductDimensions(oclientinfo, lProductID, false) > 0)
					{
						if (PPSOrderStockFunctions.glProductDimensions(oclientinfo, lProductID, true) == 0)
						{
							//one dimension --> fill in automatically
							VariantInfo oInfo = new VariantInfo();
							oInfo.oMember.set_Prop("MainVariantID", lMainVariantID);

							// With one dimension the whole quantity goes to the main variant; for
							// example, a quantity of 12 yields one position of 12 for
							// MainVariantID.
							VariantInfoPos oPos = new VariantInfoPos();
							oPos.cQuantity = cQuantity;
							oPos.lVariantID = lMainVariantID;

							oInfo.VariantPositions.Add(oPos, "", -1, -1);

							return oInfo.sXML(true);
						}
						else
						{
							//more than one dimension
							VariantInfo oInfo = new VariantInfo();
							oInfo.oMember.set_Prop("MainVariantID", lMainVariantID);

							return oInfo.sXML(true);
						}
					}

					sData = "";
				}

				return sData;
			}
			catch (Exception ex)
			{
				// The error is queued with the exception message appended, and an empty string is
				// returned, the same value a product without variants gives.
				oclientinfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei dem Ermitteln der Variantendefinition:") + ex.Message);
				return "";
			}
		}

		/// <summary>
		/// get variant info string
		/// </summary>
		/// <returns></returns>
		public static string gsGetVariantInfoDialog(ClientInfo oClientInfo, int lTempPPSConfirmStockCorrectionID, string sVariantInfo, decimal cQuantity)
		{
			PPSOrderPos oOrderPos = new PPSOrderPos();
			string sCalling = "";
			int lWarehouseID;
			int lProductID;
			int lMainVariantID;
			string sUnit;

			// The cQuantity argument is overwritten by the stored Quantity, so the dialog opens
			// with the scratch row's current quantity.
			Recordset rsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tsTempPPSConfirmStockCorrection", "TempPPSConfirmStockCorrectionID=" + lTempPPSConfirmStockCorrectionID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

			if (rsTemp.EOF)
			{
				// An unknown id yields an empty string instead of a dialog call.
				return "";
			}

			cQuantity = rsTemp["Quantity"].cValue;
			sUnit = rsTemp["Unit"].sValue;
			lWarehouseID = rsTemp["WarehouseID"].lValue;
			lProductID = rsTemp["ProductID"].lValue;
			lMainVariantID = rsTemp["MainVariantID"].lValue;

			// The passed sVariantInfo goes through unchanged, together with the row's product,
			// main variant, unit and warehouse.
			sCalling = PPSOrderStockFunctions.gsGetVariantInfoDialog(oClientInfo, sVariantInfo, lProductID, lMainVariantID, sUnit, lWarehouseID, cQuantity, false);

			return sCalling;
		}

		/// <summary>
		/// set variant info
		/// </summary>
		/// <returns></returns>
		public static bool gbSetVariantInfo(ClientInfo oclientinfo, int lTempPPSConfirmStockCorrectionID, string sVariantInfo)
		{
			try
			{
				Sys.Xml.XmlDocument oXml = new Sys.Xml.XmlDocument();
				Sys.Xml.XmlNode oNode;
				decimal cQuantity;
				decimal cQuantityBase = default(decimal);

				// Unit and product are read before anything is written, because the quantity
				// conversion below needs them.
				Recordset rsTemp = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tsTempPPSConfirmStockCorrection", "TempPPSConfirmStockCorrectionID=" + lTempPPSConfirmStockCorrectionID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
				string sUnit = rsTemp["Unit"].sValue;
				int lProductID = rsTemp["ProductID"].lValue;

				// The memo is stored before the XML is parsed. A parse error caught below
				// therefore leaves the new VariantInfo saved while Quantity keeps its old value.
				DataMethods2.gbUpdateMemo(oclientinfo, "tsTempPPSConfirmStockCorrection", "VariantInfo", sVariantInfo, "TempPPSConfirmStockCorrectionID=" + lTempPPSConfirmStockCorrectionID.ToString());

				if (sVariantInfo.bIsNotNullOrEmpty())
				{
					oXml.loadXML(sVariantInfo);
					// The selected quantity is read from a QuantitySelected element nested
					// anywhere below the root. If none is found, cQuantityBase stays 0 and
					// Quantity is set to 0.
					oNode = oXml.selectSingleNode("//*/QuantitySelected");
					if (oNode != null)
					{
						cQuantity = DataTypeFunctions.gcCCur(oNode.text);
						// The selected amount is converted from the row's unit through
						// gbConvertToTargetUnit into cQuantityBase.
						Base.ProductUnits.ProductUnit.gbConvertToTargetUnit(oclientinfo, cQuantity, sUnit, lProductID, ref cQuantityBase);
					}
				}
				else
				{
					// Clearing the variant info also sets the stored quantity to 0.
					cQuantityBase = 0;
				}

				DataMethods2.glDBUpdate(oclientinfo, "tsTempPPSConfirmStockCorrection", "Quantity=" + DataTypeFunctions.Str(cQuantityBase), "TempPPSConfirmStockCorrectionID=" + lTempPPSConfirmStockCorrectionID.ToString());

				return true;
			}
			catch (Exception ex)
			{
				oclientinfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei dem Setzen der Variantendefinition:") + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// reset a position<br />
		/// either set the available amount or remove position if is the first of the same Order and OrderPos
		/// </summary>
		/// <returns></returns>
		public static bool gbResetPositionRemoving(ClientInfo oClientInfo, int lTempPPSConfirmStockCorrectionID)
		{
			// Only the fields needed to undo the row are read. QuantityRemoved and UnitRemoved are
			// the journal's original values copied in by mbCreateCorrectionEntries.
			Recordset rsData = DataMethods.grsGetDBRecordset(oClientInfo, "PPSOrderID,PPSOrderPosID,PPSJournalStockPosID,QuantityRemoved,UnitRemoved,ProductID", "tsTempPPSConfirmStockCorrection", "TempPPSConfirmStockCorrectionID=" + lTempPPSConfirmStockCorrectionID.ToString(), "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

			// A missing scratch row counts as already reset.
			if (rsData.EOF)
				return true;

			int lPosID = rsData["PPSOrderPosID"].lValue;
			int lOrderID = rsData["PPSOrderID"].lValue;
			int lJournalStockPosID = rsData["PPSJournalStockPosID"].lValue;

			try
			{
				oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

				PPSOrderPos oPos = new PPSOrderPos();
				// Position and order are loaded inside the transaction. A failure of either rolls
				// back, and only a failed position load queues a message.
				if (!oPos.bLoad(oClientInfo, lPosID, true))
				{
					oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
					oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Auftragsposition konnte nicht geladen werden"));
					return false;
				}

				PPSOrder po = new PPSOrder();
				if (!po.bLoad(oClientInfo, lOrderID, true, true))
				{
					oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
					return false;
				}

				// The count below covers every scratch row of the current user for this position,
				// across orders. With exactly one, gbReSetState resets state 4 for the whole
				// position. With more, only this row's journal entry is undone. With zero, only
				// the scratch row is deleted.
				PPSOrderPositions oPositions = new PPSOrderPositions();
				oPositions.bAdd(oPos, -1);

				//how many the same ppsorderpos with same ppsorder?
				int positionCount = DataMethods.glGetDBCount(oClientInfo, "tsTempPPSConfirmStockCorrection", "UserInitials=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + " AND PPSOrderPosID=" + lPosID.ToString(), "1", PublicEnums.wfEnumDataSources.wfDataSourceSystem);

				//only the position -> remove position to positive ststus
				if (positionCount == 1)
				{
					//entfernt wieder die angehängten mengen
					if (!PPSOrderPosStateFunctions.gbReSetState(oClientInfo, po, oPositions, 4))
					{
						oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
						return false;
					}
				}
				else if (positionCount > 1)
				{

					//set new remaining available amounts
					Recordset rsTempProductData = DataMethods.grsGetDBRecordset(oClientInfo, "StockPosID,PPSJournalID,IsReplacement", "tdPPSJournalStocks", "PPSJournalStockPosID=" + lJournalStockPosID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceSystem);
					// A missing journal row skips the whole undo; the scratch row is still deleted
					// below.
					if (!rsTempProductData.EOF)
					{
						int lStockPosID = rsTempProductData["StockPosID"].lValue;
						bool bIsReplacement = rsTempProductData["IsReplacement"].bValue;
						int lJournalID = rsTempProductData["PPSJournalID"].lValue;
						// Replacement rows skip the state update; for all other rows the removed
						// quantity is posted to state 4.
						if (!bIsReplacement)
						{

							decimal myQuantityRemoved = rsData["QuantityRemoved"].cValue;

							if(!Base.ProductUnits.ProductUnit.gbConvertUnitToUnit(oClientInfo, myQuantityRemoved, rsData["UnitRemoved"].sValue, rsData["ProductID"].lValue, ref myQuantityRemoved
								, oPos.oMember.get_sProp("BaseUnit", ""), oPos.oMember.get_sProp("PosUnit", "")))
							{
								oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Basiseinheit kann nicht in Zieleinheit umgerechnet werden"));
								oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
								return false;
							}

							// Here the unit conversion runs before the BaseComponentQuantity
							// division. For example, 6 removed and converted to 6 in the position
							// unit, divided by a factor of 3, gives 2.
							decimal factor = oPos.oMember.get_cProp("BaseComponentQuantity", 0);
							if (factor != 0)
								myQuantityRemoved = myQuantityRemoved / factor;

							if (!PPSOrderPosStateFunctions.gbSetOrderPosState(oClientInfo, po, oPositions, 4, myQuantityRemoved, false, false, default(PPSEnums.wfEnumPPSOrderPosTypes), true))
							{
								oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
								return false;
							}
						}

						//remove the moved item from stock --> create new movement entries and set the correct amounts
						Stock.StockMain.StockSessionPos oStockPos = new Stock.StockMain.StockSessionPos();
						// The stock session position is identified by PosID alone before loading.
						// bRemovePositionDirect then takes the goods out of stock, and the journal
						// is deleted by the same stock position id.
						oStockPos.oProperties.set_Prop("PosID", lStockPosID);

						if (!oStockPos.bLoad(oClientInfo) || !oStockPos.bRemovePositionDirect(oClientInfo))
						{
							oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
							return false;
						}

						//delete journal entry
						if (!PPSOrderConfirmStockFunctions.gbDeleteJournal(oClientInfo, lStockPosID))
						{
							oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
							return false;
						}

						//delete process data
						string sPPSJournalWhere = "PPSJournalID=" + lJournalID + " AND PPSOrderID=" + lOrderID + " AND PPSOrderPosID=" + lPosID;
						// The time and cost rows of the same journal, order and position are
						// removed together with it.
						DataMethods2.glDBDelete(oClientInfo, "tdPPSJournalTimes", sPPSJournalWhere);
						DataMethods2.glDBDelete(oClientInfo, "tdPPSJournalCosts", sPPSJournalWhere);
					}
				}

				// In every branch the scratch row is deleted inside the same transaction, so a
				// rollback keeps it for another attempt.
				DataMethods2.glDBDelete(oClientInfo, "tsTempPPSConfirmStockCorrection", "TempPPSConfirmStockCorrectionID=" + lTempPPSConfirmStockCorrectionID.ToString());

				oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
				return true;

			}
			catch (Exception ex)
			{
				// Exceptions roll back, queue a generic translated message for the user and log
				// the exception text as a system event.
				oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
				oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim zurücksetzen der Position"));
				oClientInfo.LogSysEvent("ResetPositionRemoving: " + ex.Message);
				return false;
			}
		}
	}
}
