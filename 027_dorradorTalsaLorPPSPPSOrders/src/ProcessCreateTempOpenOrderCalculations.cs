/*
 * Builds a per-user temporary costing table of open production orders that have consumed more than
 * they have completed, valuing the reported quantity of each position. The host first calls
 * bOpenServerProcess, which clears the current user's rows in tsTempPPSOpenOrdersCalculation. It
 * then takes the ID list from bGetItemList and calls bProcessItem once per order. bProcessItem
 * walks the position tree recursively and writes product, component and optional work-process rows
 * through mInsertPosition. bCloseServerProcess either deletes the rows on cancel or stores the
 * chosen options as user preferences; the valuation type is kept in a field that bProcessItem sets
 * before positions are valued.
 */
using System;
using System.Collections.Generic;


using dorrador.TalsaLor.PPS.PPSOrders;
using dorrador.TalsaLor.PPS;
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;


namespace dorrador.TalsaLor.PPS.PPSOrders
{
	public class ProcessCreateTempOpenOrderCalculations : IServerProcess
	{
		#region IServerProcess Members

		/// <summary>
		/// Holds the valuation type parsed from the parameters. bProcessItem writes it before
		/// walking positions, and mbMakeProductEntry reads it to pick the price column, so product
		/// valuation depends on that order of calls.
		/// </summary>
		private Int32 mlValuationType;

		/// <summary>
		/// Has no per-batch work; it only reports success.
		/// </summary>
		public bool bCloseBatch(ClientInfo oClientInfo, String sParams, DynamicObject oParams)
		{
			return true;
		}

		/// <summary>
		/// On cancel, the current user's temporary rows are removed. Otherwise the run's options
		/// are saved as user preferences, and the rows are left in place.
		/// </summary>
		public bool bCloseServerProcess(ClientInfo oClientInfo, String sParams, Boolean bCancel)
		{
			if (bCancel)
				DataMethods2.glDBDelete(oClientInfo, "tsTempPPSOpenOrdersCalculation", "UserInitials=" + Extensions.gs2Sql(oClientInfo.oClientProperties.sCurrentUser));
			else
			{
				//Systemeinstellungen speichern
				User.gbSetUserPreference(oClientInfo, "LastPPSOpenOrderCalculationDate", System.DateTime.Now);

				Boolean bWithWorkProcessCosts;
				// A missing or unparsable checkbox value falls back to false instead of aborting
				// the close.
				try { bWithWorkProcessCosts = DataTypeFunctions.gbCBool(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "//chkWithWorkProcessCosts", "")); } catch { bWithWorkProcessCosts = false; }
				User.gbSetUserPreference(oClientInfo, "LastPPSOpenOrderCalculationWorkProcess", bWithWorkProcessCosts);

				Boolean bAllDivisions;
				// This checkbox is read as a numeric XML value with default 0, unlike the
				// work-process checkbox, which is read as text.
				try { bAllDivisions = DataTypeFunctions.gbCBool(Sys.Xml.XmlFunctions.glGetXMLTextValue(sParams, "//chkAllDivisions", 0)); } catch { bAllDivisions = false; }
				User.gbSetUserPreference(oClientInfo, "LastPPSOpenOrderCalculationDivisions", bAllDivisions);

				Int32 lValuationType;
				// If the combo value cannot be converted, the stored preference falls back to the
				// valuation-price type.
				try { lValuationType = DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "//cboValuationType", "")); }
				catch { lValuationType = (Int32)dorrador.TalsaLor.Base.ValuationType.ValuationPrice; }
				User.gbSetUserPreference(oClientInfo, "LastPPSOpenOrderCalculationValuationType", lValuationType);
			}

			return true;
		}

		/// <summary>
		/// Returns the IDs of matching orders as one semicolon-separated string, in ascending order
		/// number, for example "12;15;20". If nothing matches, the list is an empty string.
		/// </summary>
		public bool bGetItemList(ClientInfo oClientInfo, String sParams, ref String sItemList)
		{
			Recordset rsTmp;
			FastString oTmp = new FastString();
			Boolean bFirst = true;
			Boolean bAllDivisions;
			String sWhereClause = "";

			//Parameter laden
			try { bAllDivisions = DataTypeFunctions.gbCBool(Sys.Xml.XmlFunctions.glGetXMLTextValue(sParams, "//chkAllDivisions", 0)); } catch { bAllDivisions = false; }

			//Auf offene Aufträge prüfen, alle die geschlossen sind ignorieren und gleich zu beginn ausschließen
			//State3>State5 (alle Aufträge wo mehr verbraucht wurde als fertiggestellt wurde)
			sWhereClause = "po.IsClosed=0 AND pos.State3>pos.State5";

			// Unless all divisions are requested, the filter is narrowed to the client's current
			// division.
			if (bAllDivisions == false)
				sWhereClause = sWhereClause.gsClauseAnd("DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());

			rsTmp = DataMethods.grsGetDBRecordset(oClientInfo, "po.PPSOrderID",
				"tdPPSOrderStates pos INNER JOIN tdPPSOrders po ON pos.PPSOrderID=po.PPSOrderID", sWhereClause,
				"", "po.PPSOrderNumber ASC", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient); 

			while (!rsTmp.EOF)
			{
				// bFirst suppresses the separator before the first ID, so the list has no leading
				// semicolon.
				if (!bFirst)
					oTmp.bAppend(";");
				else
					bFirst = false;

				oTmp.bAppend(rsTmp["PPSOrderID"].lValue);
				rsTmp.MoveNext();
			}

			sItemList = oTmp.sString;

			return true;

		}

		/// <summary>
		/// Has no per-batch work; it only reports success.
		/// </summary>
		public bool bOpenBatch(ClientInfo oClientInfo, String sParams, DynamicObject oParams)
		{
			return true;
		}

		/// <summary>
		/// Rows are scoped by UserInitials, so deleting the current user's rows here keeps an
		/// earlier run's results from mixing into this one without touching other users' data.
		/// </summary>
		public bool bOpenServerProcess(ClientInfo oClientInfo, String sParams)
		{

			DataMethods2.glDBDelete(oClientInfo, "tsTempPPSOpenOrdersCalculation", "UserInitials=" + Extensions.gs2Sql(oClientInfo.oClientProperties.sCurrentUser));
		

			return true;
		}

		/// <summary>
		/// Processes one order given by its ID string. The order is loaded, then its states, and
		/// then its top-level positions are handed to mCheckPositions. Load failures add a
		/// translated error and return false.
		/// </summary>
		public bool bProcessItem(ClientInfo oClientInfo, String sParams, DynamicObject oParams, String sItemID)
		{
			PPSOrder oPPSOrder = new PPSOrder();
			// Sets the shared field that mbMakeProductEntry later reads. An unparsable value falls
			// back to the valuation-price type.
			try { mlValuationType = DataTypeFunctions.glCInt(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "//cboValuationType", "")); }
			catch { mlValuationType = (Int32)dorrador.TalsaLor.Base.ValuationType.ValuationPrice; }
			
			//Parameter laden
			Boolean bWithWorkProcessCosts;
			try { bWithWorkProcessCosts = DataTypeFunctions.gbCBool(Sys.Xml.XmlFunctions.gsGetXMLText(sParams, "//chkWithWorkProcessCosts", "")); } catch { bWithWorkProcessCosts = false; }

			//Auftrag laden
			if (!oPPSOrder.bLoad(oClientInfo, DataTypeFunctions.glCInt(sItemID)))
			{
				//Fehler
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Produktionsauftrag konnte nicht geladen werden"));
				return false;
			}


			//Auftragsstatus laden
			if (!oPPSOrder.bLoadStates(oClientInfo))
			{
				//Fehler
				oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Status des Produktionsauftrages $1$ konnte nicht geladen werden").Replace("$1$", oPPSOrder.oMember.get_sProp("PPSOrderNumber", "")));
				return false;
			}

			//Positionen checken
			mCheckPositions(oClientInfo, oPPSOrder, oPPSOrder.oPositions, bWithWorkProcessCosts);

			return true;
		}

		/// <summary>
		/// Recursively visits every position and its sub-positions. A position that fails to load
		/// its states adds an error and returns, which stops the walk of the remaining positions at
		/// that level. A failing entry method also stops the walk, without adding a further error
		/// here.
		/// </summary>
		private void mCheckPositions(ClientInfo oClientInfo, PPSOrder oPPSOrder, PPSOrderPositions oPositions, Boolean bWithWorkProcessCosts)
		{
			String sMessage;
			foreach (PPSOrderPos oPPSOrderPos in oPositions)
			{
				if (!oPPSOrderPos.bLoadStates(oClientInfo))
				{
					//Fehler
					sMessage = Dictionary.gsTranslate(oClientInfo, "Der Status der Position $1 aus dem Auftrag $2 konnte nicht geladen werden");
					sMessage = sMessage.Replace("$1", oPPSOrderPos.oMember.get_sProp("PosNumber", ""));
					sMessage = sMessage.Replace("$2", oPPSOrder.oMember.get_sProp("PPSOrderNumber", ""));
					oClientInfo.oErrors.bAdd(sMessage);
					return;
				}
				//Berechnung nur wenn gemeldete Menge größer als davor gemeldete Menge ist...der Rest sind z.b. Arbeitserfassungen
				Decimal cStateDiffQuantity = oPPSOrderPos.oStates.get_cProp("State4", 0) - oPPSOrderPos.oStates.get_cProp("State5", 0);
				if (cStateDiffQuantity > 0)
				{
					switch (oPPSOrderPos.lComponentPosTypeID)
					{
						case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent:
							if (!this.mbMakeComponentEntry(oClientInfo, oPPSOrder, oPPSOrderPos, cStateDiffQuantity))
								return;
							break;
						case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct:
							if (!this.mbMakeProductEntry(oClientInfo, oPPSOrder, oPPSOrderPos, cStateDiffQuantity))
								return;
							break;
						// Work-process positions produce rows only when the work-process option is
						// set. Otherwise they are skipped silently.
						case PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess:
							if (bWithWorkProcessCosts)
							{
								if (!this.mbMakeWorkProcessEntry(oClientInfo, oPPSOrder, oPPSOrderPos, cStateDiffQuantity))
									return;
							}
							break;
					}
				}
				// Children are visited even when the parent itself had nothing to value.
				if (oPPSOrderPos.oPositions.lCount() > 0)
					this.mCheckPositions(oClientInfo, oPPSOrder, oPPSOrderPos.oPositions, bWithWorkProcessCosts);
			}

		}



		/// <summary>
		/// Convenience overload that takes PosIndex from the position's OrderPosIndex, or uses 0
		/// when no position is given.
		/// </summary>
		private void mInsertPosition(ClientInfo oClientinfo, PPSOrder oPPSOrder, PPSOrderPos oPPSOrderPos, String sDescriptionText, Decimal cPosQuantity, Decimal cPosSingleValue, Decimal cPosSumValue)
		{
			if (oPPSOrderPos != null)
				this.mInsertPosition(oClientinfo, oPPSOrder, oPPSOrderPos, sDescriptionText, cPosQuantity, cPosSingleValue, cPosSumValue, oPPSOrderPos.oMember.get_lProp("OrderPosIndex", 0));
			else
				this.mInsertPosition(oClientinfo, oPPSOrder, oPPSOrderPos, sDescriptionText, cPosQuantity, cPosSingleValue, cPosSumValue, 0);
		}
		/// <summary>
		/// Writes one row into the temporary table with a fresh TempID and the current user's
		/// initials. When a position is passed, its ID, number and DescriptionText are used, and
		/// the description argument is overwritten. With a null position, PPSOrderPosID is 0 and
		/// the passed description is kept; this is how work-process detail rows carry a cost-type
		/// text.
		/// </summary>
		private void mInsertPosition(ClientInfo oClientinfo, PPSOrder oPPSOrder, PPSOrderPos oPPSOrderPos, String sDescriptionText, Decimal cPosQuantity, Decimal cPosSingleValue, Decimal cPosSumValue, Int32 lPosIndex)
		{
			String sSQL = "INSERT INTO tsTempPPSOpenOrdersCalculation(TempID,UserInitials,PPSOrderPosID,PPSOrderID,PosNumber,PosIndex,PosDescription,PPSOrderNumber,PosQuantity,PosSingleValue,PosSumValue) " +
							"VALUES(@TempID,@UserInitials,@PPSOrderPosID,@PPSOrderID,@PosNumber,@PosIndex,@PosDescription,@PPSOrderNumber,@PosQuantity,@PosSingleValue,@PosSumValue);";
			QueryParams oParams = new QueryParams();
			oParams.AddParam("TempID", RecordID.glGetNextRecordID(oClientinfo, "tsTempPPSOpenOrdersCalculation"));
			oParams.AddParam("UserInitials", oClientinfo.oClientProperties.sCurrentUser);

			if (oPPSOrderPos != null)
			{
				oParams.AddParam("PPSOrderPosID", oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0));
				oParams.AddParam("PosNumber", oPPSOrderPos.oMember.get_sProp("PosNumber", ""));
				sDescriptionText = oPPSOrderPos.oMember.get_sProp("DescriptionText", "");
			}
			else
			{
				oParams.AddParam("PPSOrderPosID", 0);
				// With no position, PosNumber is added through AddNoParam instead of a value.
				oParams.AddNoParam("PosNumber");
			}
			oParams.AddParam("PosIndex", lPosIndex);
			oParams.AddParam("PosDescription", sDescriptionText);

			if (oPPSOrder != null)
			{
				oParams.AddParam("PPSOrderID", oPPSOrder.lPPSOrderID);
				oParams.AddParam("PPSOrderNumber", oPPSOrder.oMember.get_sProp("PPSOrderNumber", ""));
			}
			else
			{
				oParams.AddParam("PPSOrderID", 0);
				oParams.AddNoParam("PPSOrderNumber");
			}

			oParams.AddParam("PosQuantity", cPosQuantity);
			oParams.AddParam("PosSingleValue", cPosSingleValue);
			oParams.AddParam("PosSumValue", cPosSumValue);

			DataMethods2.glDBExecutePQ(oClientinfo, sSQL, oParams);


		}

		/// <summary>
		/// Values a product position at a unit price looked up in tdProductStockInfo. The sum is
		/// that price times the reported quantity, for example 2.5 × 3 = 7.5. It always returns
		/// true.
		/// </summary>
		private Boolean mbMakeProductEntry(ClientInfo oClientinfo, PPSOrder oPPSOrder, PPSOrderPos oPPSOrderPos, Decimal cStateDiffQuantity)
		{
			Decimal cPosSingleValue = 0;
			Boolean bDivisionDependency;
			Boolean bVariantPrices;
			string sFieldName;
			// Maps the valuation type to a price column. Any unrecognised value uses
			// ValuationPrice.
			switch (mlValuationType)
			{
				case (Int32)dorrador.TalsaLor.Base.ValuationType.ValuationPrice:
					sFieldName = "ValuationPrice";
					break;
				case (Int32)dorrador.TalsaLor.Base.ValuationType.LastPurchasePrice:
					sFieldName = "LastPurchasePrice";
					break;
				case (Int32)dorrador.TalsaLor.Base.ValuationType.AveragePurchasePrice:
					sFieldName = "AveragePurchasePrice";
					break;
				case (Int32)dorrador.TalsaLor.Base.ValuationType.CalcPurchasePrice:
					sFieldName = "CalcPurchasePrice";
					break;
				case (Int32)dorrador.TalsaLor.Base.ValuationType.CalcPurchaseAveragePrice:
					sFieldName = "CalcPurchasePrice2";
					break;
				
				default:
					sFieldName = "ValuationPrice";
					break;
			}

			//Ware beziehen und Preis laden
			bDivisionDependency = DataMethods.gbGetDBValue(oClientinfo, "DivisionDependency", "tdProducts", "ProductID=" + oPPSOrderPos.oMember.get_lProp("ReferenceKeyID", 0).ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			bVariantPrices = DataMethods.gbGetDBValue(oClientinfo, "VariantPrices", "tdProducts", "ProductID=" + oPPSOrderPos.oMember.get_lProp("ReferenceKeyID", 0).ToString(), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// The price lookup falls back from the most specific row to the most general. It tries
			// current division and variant, then current division and variant 0, then division 0
			// and variant, then division 0 and variant 0. Each later step runs only while the
			// price is still 0, so a stored price of 0 also moves the lookup on.
			if (bDivisionDependency && bVariantPrices)
				cPosSingleValue = DataMethods.gcGetDBValue(oClientinfo, sFieldName, "tdProductStockInfo",
					"DivisionNr=" + oClientinfo.oClientProperties.lDivisionNr.ToString() + " AND ProductID=" + oPPSOrderPos.oMember.get_lProp("ReferenceKeyID", 0).ToString() + " AND VariantID=" + oPPSOrderPos.oMember.get_lProp("ReferenceKeyVariantID", 0).ToString(),
					0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// For example, a product with variant prices but no division dependency skips this
			// step and the first one, and is looked up with DivisionNr=0.
			if (cPosSingleValue == 0 && bDivisionDependency)
				cPosSingleValue = DataMethods.gcGetDBValue(oClientinfo, sFieldName, "tdProductStockInfo",
					"DivisionNr=" + oClientinfo.oClientProperties.lDivisionNr.ToString() + " AND ProductID=" + oPPSOrderPos.oMember.get_lProp("ReferenceKeyID", 0).ToString() + " AND VariantID=0",
					0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (cPosSingleValue == 0 && bVariantPrices)
				cPosSingleValue = DataMethods.gcGetDBValue(oClientinfo, sFieldName, "tdProductStockInfo",
					"DivisionNr=0 AND ProductID=" + oPPSOrderPos.oMember.get_lProp("ReferenceKeyID", 0).ToString() + " AND VariantID=" + oPPSOrderPos.oMember.get_lProp("ReferenceKeyVariantID", 0).ToString(),
					0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (cPosSingleValue == 0)
				cPosSingleValue = DataMethods.gcGetDBValue(oClientinfo, sFieldName, "tdProductStockInfo",
					"DivisionNr=0 AND ProductID=" + oPPSOrderPos.oMember.get_lProp("ReferenceKeyID", 0).ToString() + " AND VariantID=0",
					0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			//Einheit berechnen
			if (oPPSOrderPos.oMember.get_sProp("PosUnit", "") != oPPSOrderPos.oMember.get_sProp("BaseUnit", ""))
			{
				Decimal cVal = 0;
				
				// When the position unit differs from the base unit, the price is scaled by 10000
				// before gbConvertToBaseUnit and divided by 10000 afterwards. For example, 2.5 is
				// passed as 25000, and the converted result is scaled back.
				ProductUnit.gbConvertToBaseUnit(oClientinfo, cPosSingleValue * 10000, oPPSOrderPos.oMember.get_sProp("PosUnit", ""), oPPSOrderPos.oMember.get_lProp("ReferenceKeyID", 0), ref cVal);
				cPosSingleValue = cVal / 10000;
			}

			mInsertPosition(oClientinfo, oPPSOrder, oPPSOrderPos, oPPSOrderPos.oMember.get_sProp("DescriptionText", ""), cStateDiffQuantity, cPosSingleValue, cPosSingleValue * cStateDiffQuantity);
			



			return true;
		}

		/// <summary>
		/// Values a work-process position from its journal times and journal costs. It writes one
		/// detail row per contributing journal record, then one summary row for the position whose
		/// sum is the total of all details. Loading costs or times must succeed first, or an error
		/// is added and false is returned.
		/// </summary>
		private Boolean mbMakeWorkProcessEntry(ClientInfo oClientInfo, PPSOrder oPPSOrder, PPSOrderPos oPPSOrderPos, Decimal cStateDiffQuantity)
		{

			//Kosten laden
			if (!oPPSOrderPos.bLoadCosts(oClientInfo))
			{
				//Fehler
				String sMessage = Dictionary.gsTranslate(oClientInfo, "Die Kosten der Position $1 aus dem Auftrag $2 konnte nicht geladen werden");
				sMessage = sMessage.Replace("$1", oPPSOrderPos.oMember.get_sProp("PosNumber", ""));
				sMessage = sMessage.Replace("$2", oPPSOrder.oMember.get_sProp("PPSOrderNumber", ""));
				oClientInfo.oErrors.bAdd(sMessage);
				return false;
			}
				

			//Zeiten laden
			if (!oPPSOrderPos.bLoadTimes(oClientInfo))
			{
				//Fehler
				String sMessage = Dictionary.gsTranslate(oClientInfo, "Die Zeiten der Position $1 aus dem Auftrag $2 konnte nicht geladen werden");
				sMessage = sMessage.Replace("$1", oPPSOrderPos.oMember.get_sProp("PosNumber", ""));
				sMessage = sMessage.Replace("$2", oPPSOrder.oMember.get_sProp("PPSOrderNumber", ""));
				oClientInfo.oErrors.bAdd(sMessage);
				return false;
			}

			// Accumulates the value of all time journal rows for this position.
			Decimal cValuePositionTimes = 0.0m;
			//Zeiten auflösen
			foreach (PPSOrderPosTime oPosTime in oPPSOrderPos.oTimes)
			{
				Recordset rsPosJournalTimes;
				Decimal cPosSingleValue = 0;

				var queryParams = new QueryParams();
				queryParams.AddParam("PPSOrderPosTimeID", oPosTime.oMember.get_lProp("PPSOrderPosTimeID", 0));
				// Journal times for this time entry are read newest journal first.
				rsPosJournalTimes = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*",
					   "tdPPSJournalTimes","PPSOrderPosTimeID=@PPSOrderPosTimeID", queryParams, "",
					   "PPSJournalID DESC", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

				//Journalzeiten loopen
				while (!rsPosJournalTimes.EOF)
				{
					// Rows with a non-positive TimeFactor are ignored, which also prevents
					// dividing by zero below.
					if (rsPosJournalTimes["TimeFactor"].cValue > 0.0m)
					{
						// For example, BaseTimeValue 1 × WagePerBaseTime 30 × TimeFactor 2 gives
						// 60. The detail row then gets quantity 2, single value 30 and sum 60.
						cPosSingleValue = rsPosJournalTimes["BaseTimeValue"].cValue * rsPosJournalTimes["WagePerBaseTime"].cValue * (rsPosJournalTimes["TimeFactor"].cValue);
						// CostTypeID is added for the description lookup and removed after the
						// insert, so the reused parameter set does not gain a second CostTypeID on
						// the next journal row.
						queryParams.AddParam("CostTypeID", oPosTime.oMember.get_lProp("CostTypeID", 0));
						String sDescriptionText = DataMethods.gsGetDBValuePQ(oClientInfo, "CostDesc", "tdCostTypes", "CostTypeID=@CostTypeID", queryParams, "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

						// Detail rows pass a null position, so they carry PPSOrderPosID 0 and the
						// cost-type text. They share the position's OrderPosIndex, which ties them
						// to the summary row.
						mInsertPosition(oClientInfo, oPPSOrder, null, sDescriptionText,
							rsPosJournalTimes["TimeFactor"].cValue,
							DataTypeFunctions.gcCCur((cPosSingleValue / rsPosJournalTimes["TimeFactor"].cValue)), cPosSingleValue,
							oPPSOrderPos.oMember.get_lProp("OrderPosIndex", 0));
						queryParams.RemoveParam("CostTypeID");
						cValuePositionTimes = cValuePositionTimes + cPosSingleValue;
					}

					rsPosJournalTimes.MoveNext();
				}
			}

			Decimal cValuePositionCosts = 0m;
			//Kosten auflösen
			foreach (PPSOrderPosCost oPosCost in oPPSOrderPos.oCosts)
			{
				Recordset rsPosJournalCost;
				Decimal cPosSingleValue = 0;

				//Zugehörige Mengen raussuchen (Davon müsste es immer nur eine geben)

				rsPosJournalCost = DataMethods.grsGetDBRecordset(oClientInfo, "*",
					"tdPPSJournalCosts",
					"PPSOrderPosID=" + oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0) + " AND PPSOrderPosCostID=" + oPosCost.oMember.get_lProp("PPSOrderPosCostID", 0),
					"","PPSJournalID DESC", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				
				// Journal costs are consumed newest first until the reported quantity is used up,
				// and each row uses up its CostFactor. A row that only partly fits is prorated.
				// For example, with a difference of 3, a row with factor 2 and value 40 counts
				// fully (remaining 1). A next row with factor 2 and value 50 counts 50/2×1 = 25,
				// and the loop ends with remaining -1.
				Decimal cRemainingCostQuantity = cStateDiffQuantity;
				while (!rsPosJournalCost.EOF && cRemainingCostQuantity > 0)
				{
					Decimal cPCosts;
					// When CostFactor is 0, the whole CostValue counts and the remaining quantity
					// does not shrink.
					if (rsPosJournalCost["CostFactor"].cValue != 0 && cRemainingCostQuantity < rsPosJournalCost["CostFactor"].cValue)
						cPCosts = (rsPosJournalCost["CostValue"].cValue / rsPosJournalCost["CostFactor"].cValue) * cRemainingCostQuantity;
					else
						cPCosts = rsPosJournalCost["CostValue"].cValue;

					cRemainingCostQuantity -= rsPosJournalCost["CostFactor"].cValue; 
					cPosSingleValue += cPCosts;
					
					var sDescriptionText = DataMethods.gsGetDBValue(oClientInfo, "CostDesc", "tdCostTypes","CostTypeID=" + oPosCost.oMember.get_lProp("CostTypeID", 0), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

					// The detail row shows the full CostFactor as quantity and
					// CostValue/CostFactor as unit price, but its sum is the possibly prorated
					// cPCosts.
					mInsertPosition(oClientInfo, oPPSOrder, null, sDescriptionText, rsPosJournalCost["CostFactor"].cValue,
						DataTypeFunctions.gcCCur(rsPosJournalCost["CostFactor"].cValue != 0 ? (rsPosJournalCost["CostValue"].cValue / rsPosJournalCost["CostFactor"].cValue) : cPCosts), cPCosts,
						oPPSOrderPos.oMember.get_lProp("OrderPosIndex", 0));
					rsPosJournalCost.MoveNext();
				}


				cValuePositionCosts = cValuePositionCosts + cPosSingleValue;

			}

			// The summary row spreads the total over the reported quantity. The caller only calls
			// this method when that quantity is greater than 0, so the division cannot be by zero.
			mInsertPosition(oClientInfo, oPPSOrder, oPPSOrderPos, oPPSOrderPos.oMember.get_sProp("DescriptionText", ""), cStateDiffQuantity, ((cValuePositionTimes + cValuePositionCosts) / cStateDiffQuantity), (cValuePositionTimes + cValuePositionCosts));
			return true;
		}

		/// <summary>
		/// With or without a PPSSubOrderID, the component is valued exactly like a product position
		/// through mbMakeProductEntry.
		/// </summary>
		private Boolean mbMakeComponentEntry(ClientInfo oClientInfo, PPSOrder oPPSOrder, PPSOrderPos oPPSOrderPos, Decimal cStateDiffQuantity)
		{
			//Wenn es keine UA gibt dann Position als Prokduktposition berechnen
			if (oPPSOrderPos.oMember.get_lProp("PPSSubOrderID", 0) == 0)
				return mbMakeProductEntry(oClientInfo, oPPSOrder, oPPSOrderPos, cStateDiffQuantity);
			else //gibt es einen dann Position als Auftragsposition berechnen
				return mbMakeProductEntry(oClientInfo, oPPSOrder, oPPSOrderPos, cStateDiffQuantity);

			
		}

		#endregion
	}
}
