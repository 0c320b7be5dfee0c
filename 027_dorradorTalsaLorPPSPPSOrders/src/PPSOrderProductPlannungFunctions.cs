/*
 * Keeps the product planning table tdProductPlanning in step with PPS orders and their positions
 * by inserting, adjusting, deleting and clearing planning rows, and presets an order's delivery
 * date before planning. Position rows use planning type 6, or 11 for the temporary variant, and
 * hold a quantity in the article's base unit, keyed by position and order. Order rows use type 6
 * with position 0 and hold the order quantity with its sign flipped. Each change method looks up
 * the row, inserts it or adds a delta in SQL, deletes it once the running sum reaches zero or the
 * wrong sign, and raises an after-event with the row ID. Failures add a translated message to
 * oclientinfo.oErrors and return false.
 */
using System;
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
	/// <summary>
	/// Holds only static methods; the state they work on lives in the database and in the passed
	/// ClientInfo, which also collects the error messages.
	/// </summary>
	public class PPSOrderProductPlannungFunctions
	{
		#region VariationPoint_PPS_PPSOrder_ProductPlanning_FixedImp
		/// <summary>
		/// Adds cQuantity, a signed delta in the position's unit, to the type-6 planning row of a
		/// position for the given confirmation flag, creating the row on first use. Returns true
		/// without writing for document and work-process positions, a zero delta, external product
		/// positions when PPSNoPlanningExternalOrders is set, and integrated fixed components.
		/// Returns false with an error for a missing order, position or article, or for a positive
		/// delta without a delivery date.
		/// </summary>
		internal static bool gbOrderPosChangeProductPlanning(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos, decimal cQuantity, bool bIsConfirmed)
		{
			string sSQL;
			string sInsert;
			int lPlanningID;
			string sUpDate;

			// IDs come from the position's member properties with 0 as the missing value, which
			// the checks below rely on.
			int lOrderID = oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0);
			int lPPSOrderPosID = oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0);
			int lReferenceKeyID = oPPSOrderPos.oMember.get_lProp("ReferenceKeyID", 0);
			int lProjectID = 0;
			int lReferenceKeyVariantID = oPPSOrderPos.oMember.get_lProp("ReferenceKeyVariantID", 0);
			DateTime dtDeliveryDate = oPPSOrderPos.oMember.get_dtProp("DeliveryDate", new DateTime(0L));
			string sErrorMessage;
			// The stock-return flag comes from the position's external production type; it flips
			// the sign written to the row and decides which side of zero removes it.
			bool bIsStockReturn = DataMethods.gbGetDBValue(oclientinfo, "IsStockReturn", "tdComponentPosExternalProductionTypes", String.Concat("ExternalProductionTypeID=", oPPSOrderPos.oMember.get_lProp("ExternalProduction", 0)), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// Both order lookups run before lOrderID is checked, so with an order ID of 0 they
			// query PPSOrderID=0 and fall back to 0.
			int lPPSOrderConfigID = DataMethods.glGetDBValue(oclientinfo, "PPSOrderConfigID", "tdPPSOrders", String.Concat("PPSOrderID=", lOrderID), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// Dispositionseintrag Projekt holen
			lProjectID = DataMethods.glGetDBValue(oclientinfo, "ProjectID", "tdPPSOrders", String.Concat("PPSOrderID=", lOrderID), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			if (lOrderID == 0)
			{
				sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Auftrag ist nicht gesetzt");
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}
			if (lPPSOrderPosID == 0)
			{
				sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Position ist nicht gesetzt");
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}
			if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeDocument
				|| oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
			{
				// keine Planung
				return true;
			}

			if (lReferenceKeyID == 0 && !(oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeDocument))
			{
				sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Artikel ist nicht gesetzt");
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}

			// Without a delivery date, only a non-positive delta is accepted, unless the session
			// cache holds the deleteppsorder/withsuborders entry; in those cases the row is dated
			// today so the change can still be written.
			if (dtDeliveryDate == DataTypeFunctions.dtNull)
			{
				if (cQuantity > decimal.Zero && !oclientinfo.oSessionCache.gbExistsValue("ppsorderfunctions", "deleteppsorder", "withsuborders"))
				{
					sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Lieferdatum ist nicht gesetzt");
					oclientinfo.oErrors.bAdd(sErrorMessage);
					return false;
				}
				dtDeliveryDate = DateTime.Today;
			}

			// A zero delta would leave the row unchanged, so nothing is written and no event is
			// raised.
			if (cQuantity == decimal.Zero)
				return true;

			// PPSNoPlanningExternalOrders is read per order configuration; any non-zero value
			// skips planning for external product positions.
			if (PPSOrderFunctions.glGetPPSProperty(oclientinfo, "PPSNoPlanningExternalOrders", DataTypeFunctions.gsCStr(lPPSOrderConfigID)) != 0)
			{
				if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct && oPPSOrderPos.lIsExternalPos(oclientinfo) != 0)
					return true;
			}
			// Components integrated with a fixed reference get no planning row of their own.
			if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent
				&& oPPSOrderPos.lReferenceIsFixed == PPSEnums.wfEnumPPSOrderReferenceIsFixed.wfEnumPPSOrderReferenceIsFixedIntegrated)
				return true;

			decimal fixed_cQuantity = 0;
			string sPosUnit = DataMethods.gsGetDBValue(oclientinfo, "PosUnit", "tdPPSOrderPositions", String.Concat("PPSOrderPosID=", lPPSOrderPosID), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			// The delta is converted from the position's PosUnit into the article's base unit; if
			// the conversion reports failure, the original value is used as is.
			if (ProductUnit.gbConvertToBaseUnit(oclientinfo, cQuantity, sPosUnit, lReferenceKeyID, ref fixed_cQuantity))
				cQuantity = fixed_cQuantity;

			// Example: a stock-return delta of 5 is stored as -5, so active stock-return rows hold
			// negative quantities.
			if (bIsStockReturn)
				// abhängig von Dispo-Eintrag
				cQuantity *= -1;

			try
			{
				// Dispositionseintrag bereits vorhanden
				sSQL = "OrderPosID=" + lPPSOrderPosID.ToString() + " and MainPosID=" + lOrderID.ToString() + " and PlanningType=6 and IsConfirmed = " + DataTypeFunctions.glCInt(bIsConfirmed);
				// The key includes IsConfirmed, so confirmed and unconfirmed planning for one
				// position are separate rows; a result of 0 means no row exists yet.
				lPlanningID = DataMethods.glGetDBValue(oclientinfo, "PlanningID", "tdProductPlanning", sSQL, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (lPlanningID == 0)
				{
					// neuer Dispositionseintrag
					lPlanningID = RecordID.glGetNextRecordID(oclientinfo, "tdProductPlanning");
					// Placeholders are delimited by dollar signs on both ends, so replacing $1$
					// does not touch $10$, $11$ or $12$; new rows start with StateID 0.
					sInsert = "INSERT INTO tdProductPlanning(PlanningID,OrderPosID,PlanningType,DivisionNr,ProductID,DeliveryDate,Quantity,MainPosID,VariantID,StateID,IsConfirmed,ProjectID)VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$,$10$,$11$,$12$)";
					sInsert = StringFunctions.Replace(sInsert, "$1$", lPlanningID, true);
					sInsert = StringFunctions.Replace(sInsert, "$2$", lPPSOrderPosID, true);
					sInsert = StringFunctions.Replace(sInsert, "$3$", 6, true);
					sInsert = StringFunctions.Replace(sInsert, "$4$", oclientinfo.oClientProperties.lDivisionNr, true);
					sInsert = StringFunctions.Replace(sInsert, "$5$", lReferenceKeyID, true);
					sInsert = StringFunctions.Replace(sInsert, "$6$", DataTools.gsDate2Sql(dtDeliveryDate), true);
					sInsert = StringFunctions.Replace(sInsert, "$7$", DataTypeFunctions.Str(cQuantity), true);
					sInsert = StringFunctions.Replace(sInsert, "$8$", lOrderID, true);
					sInsert = StringFunctions.Replace(sInsert, "$9$", lReferenceKeyVariantID, true);
					sInsert = StringFunctions.Replace(sInsert, "$10$", 0, true);
					sInsert = StringFunctions.Replace(sInsert, "$11$", DataTypeFunctions.glCInt(bIsConfirmed), true);
					sInsert = StringFunctions.Replace(sInsert, "$12$", lProjectID, true); // Disp-Eintrag Projekt
					// A zero result from the execute call is treated as a failed insert.
					if (DataMethods2.glDBExecute(oclientinfo, sInsert) == 0)
					{
						sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Fehler beim Einfügen");
						oclientinfo.oErrors.bAdd(sErrorMessage);
						return false;
					}
				}
				else
				{
					// vorhandenen Dispositionseintrag ergänzen
					sUpDate = "Quantity = Quantity + " + DataTypeFunctions.Str(cQuantity);
					// The delta is added in SQL, so the stored quantity is the running sum of all
					// calls; an existing row keeps its delivery date. A zero update result counts
					// as failure.
					if (DataMethods2.glDBUpdate(oclientinfo, "tdProductPlanning", sUpDate, "PlanningID=" + lPlanningID) == 0)
					{
						sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Fehler beim Aktualisieren");
						oclientinfo.oErrors.bAdd(sErrorMessage);
						return false;
					}
				}
				// Removes the row once the running sum reaches zero or crosses to the wrong sign.
				// Example: a row holds 10, a delta of -10 gives 0, and the row is deleted; a
				// stock-return row holds -5, a delta of -5 becomes +5, the sum is 0, and the >=0
				// test deletes it.
				if (bIsStockReturn)
					DataMethods2.glDBDelete(oclientinfo, "tdProductPlanning", "PlanningID=" + lPlanningID + " and Quantity>=0");
				else
					DataMethods2.glDBDelete(oclientinfo, "tdProductPlanning", "PlanningID=" + lPlanningID + " and Quantity<=0");
				// Event AfterChangeProductPlanning
				DynamicObject oChangeArgs = new DynamicObject();
				// The event carries the planning ID even when the delete step above has just
				// removed that row.
				oChangeArgs.set_Prop("PlanningID", lPlanningID);
				SysEvents.gbRaiseAfterEventObject(oclientinfo, "PPSOrderPos", "ChangeProductPlanning", "", oChangeArgs);
				return true;

			}
			catch (Exception ex)
			{
				// Only the database and event steps are inside the try block; exceptions from the
				// earlier lookups and the unit conversion reach the caller instead of becoming an
				// error entry.
				sErrorMessage = String.Concat(Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden:"), ex.Message);
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}
		}
		/// <summary>
		/// Books the order's own quantity as a type-6 row with OrderPosID 0, stored with the sign
		/// opposite to cQuantity and keyed also by the order's ProductID and VariantID. Unlike the
		/// position variant, it always requires a delivery date, does no unit conversion, and
		/// overwrites the row's delivery date on every update.
		/// </summary>
		public static bool gbOrderChangeProductPlanning(ClientInfo oclientinfo, PPSOrder oPPSOrder, decimal cQuantity, bool bIsConfirmed)
		{
			string sSQL;
			string sInsert;
			int lPlanningID;
			string sUpDate;

			int lOrderID = oPPSOrder.oMember.get_lProp("PPSOrderID", 0);
			int lPPSOrderPosID = 0;
			int lProductID = oPPSOrder.oMember.get_lProp("ProductID", 0);
			int lVariantID = oPPSOrder.oMember.get_lProp("VariantID", 0);
			DateTime dtDeliveryDate = oPPSOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0L));
			string sErrorMessage;

			if (lOrderID == 0)
			{
				sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Auftrag ist nicht gesetzt");
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}

			if (lProductID == 0)
			{
				sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Artikel ist nicht gesetzt");
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}

			if (dtDeliveryDate == DataTypeFunctions.dtNull)
			{
				sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Lieferdatum ist nicht gesetzt");
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}
			// An order counts as a sub-order with external processing when a non-information
			// position points to it via PPSSubOrderID and uses an external production type with
			// IsExternalProduction=-1; such orders get no product row.
			int ExternalSubPosID = DataMethods.glGetDBValue(oclientinfo, "PPSOrderPosID", "tdPPSOrderPositions inner join tdComponentPosExternalProductionTypes on tdComponentPosExternalProductionTypes.ExternalProductionTypeID = tdPPSOrderPositions.ExternalProduction", String.Concat("PPSSubOrderID=", lOrderID, " and IsExternalProduction = -1 and IsInformation=0"), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			if (ExternalSubPosID != 0)
			{
				// wenn es sich bei dem Auftrag um einen Teilauftrag mit Fremdbearbeitung handelt, wird kein Eintrag für Artikel erzeugt
				return true;
			}
			try
			{
				// Dispositionseintrag bereits vorhanden
				sSQL = "OrderPosID=" + lPPSOrderPosID + " and MainPosID=" + lOrderID + " and ProductID=" + lProductID + " and VariantID=" + lVariantID + " and PlanningType=6 and IsConfirmed = " + DataTypeFunctions.glCInt(bIsConfirmed);
				// Because ProductID and VariantID are part of the key, changing the order's
				// product leads to a new row, and the row for the old product stays as it is.
				lPlanningID = DataMethods.glGetDBValue(oclientinfo, "PlanningID", "tdProductPlanning", sSQL, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (lPlanningID == 0)
				{
					// A zero delta short-circuits only when no row exists; with an existing row,
					// the update below still runs and moves its delivery date.
					if (cQuantity == decimal.Zero)
						return true;
					// neuer Dispositionseintrag
					lPlanningID = RecordID.glGetNextRecordID(oclientinfo, "tdProductPlanning");
					sInsert = "INSERT INTO tdProductPlanning(PlanningID,OrderPosID,PlanningType,DivisionNr,ProductID,DeliveryDate,Quantity,MainPosID,VariantID,StateID,IsConfirmed,ProjectID)VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$,$10$,$11$,$12$)";
					sInsert = StringFunctions.Replace(sInsert, "$1$", lPlanningID, true);
					sInsert = StringFunctions.Replace(sInsert, "$2$", lPPSOrderPosID, true);
					sInsert = StringFunctions.Replace(sInsert, "$3$", 6, true);
					sInsert = StringFunctions.Replace(sInsert, "$4$", oclientinfo.oClientProperties.lDivisionNr, true);
					sInsert = StringFunctions.Replace(sInsert, "$5$", lProductID, true);
					sInsert = StringFunctions.Replace(sInsert, "$6$", DataTools.gsDate2Sql(dtDeliveryDate), true);
					// Stored negated: an order quantity of 8 is written as -8.
					sInsert = StringFunctions.Replace(sInsert, "$7$", DataTypeFunctions.Str(-1 * cQuantity), true);
					sInsert = StringFunctions.Replace(sInsert, "$8$", lOrderID, true);
					sInsert = StringFunctions.Replace(sInsert, "$9$", lVariantID, true);
					sInsert = StringFunctions.Replace(sInsert, "$10$", 0, true);
					sInsert = StringFunctions.Replace(sInsert, "$11$", DataTypeFunctions.glCInt(bIsConfirmed), true);
					sInsert = StringFunctions.Replace(sInsert, "$12$", oPPSOrder.oMember.get_lProp("ProjectID", 0), true);
					if (DataMethods2.glDBExecute(oclientinfo, sInsert) == 0)
					{
						sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Fehler beim Einfügen");
						oclientinfo.oErrors.bAdd(sErrorMessage);
						return false;
					}
				}
				else
				{
					// vorhandenen Dispositionseintrag ergänzen
					sUpDate = "Quantity = Quantity + " + DataTypeFunctions.Str(-1 * cQuantity) + ",DeliveryDate=" + DataTools.gsDate2Sql(dtDeliveryDate);
					// Adds the negated delta and refreshes DeliveryDate to the order's current
					// date; zero updated rows counts as failure.
					if (DataMethods2.glDBUpdate(oclientinfo, "tdProductPlanning", sUpDate, "PlanningID=" + lPlanningID) == 0)
					{
						sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Fehler beim Aktualisieren");
						oclientinfo.oErrors.bAdd(sErrorMessage);
						return false;
					}
				}
				// Only the >=0 side is deleted because order rows are kept negative. Example: a
				// row holds -8, a delta of -8 adds +8, the sum is 0, and the row is removed; a
				// delta of 3 instead gives -11 and the row stays.
				DataMethods2.glDBDelete(oclientinfo, "tdProductPlanning", "PlanningID=" + lPlanningID + " and Quantity>=0");
				// Event AfterChangeProductPlanning
				DynamicObject oChangeArgs = new DynamicObject();
				oChangeArgs.set_Prop("PlanningID", lPlanningID);
				// Raised with source PPSOrder, whereas position changes use PPSOrderPos with the
				// same event name.
				SysEvents.gbRaiseAfterEventObject(oclientinfo, "PPSOrder", "ChangeProductPlanning", "", oChangeArgs);
				return true;

			}
			catch (Exception ex)
			{
				sErrorMessage = String.Concat(Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden:"), ex.Message);
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}
		}
		/// <summary>
		/// Deletes the type-6 rows of one position that match the given confirmation flag, leaving
		/// rows with the other flag and temporary type-11 rows untouched. The delete result is
		/// ignored, so the event is raised even when no row existed.
		/// </summary>
		internal static bool gbOrdePosClearProductPlanning(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos, bool bIsConfirmed)
		{
			string sSQL;
			string sErrorMessage;

			int lPPSOrderPosID = oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0);

			if (lPPSOrderPosID == 0)
			{
				sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht gelöscht werden: Auftrag ist nicht gesetzt");
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}

			try
			{
				// Dispositionseintrag löschen
				sSQL = "OrderPosID=" + lPPSOrderPosID + " and PlanningType=6 and IsConfirmed=" + DataTypeFunctions.glCInt(bIsConfirmed);
				DataMethods2.glDBDelete(oclientinfo, "tdProductPlanning", sSQL);
				// Event AfterClearProductPlanning
				DynamicObject oChangeArgs = new DynamicObject();
				oChangeArgs.set_Prop("OrderPosID", lPPSOrderPosID);
				SysEvents.gbRaiseAfterEventObject(oclientinfo, "PPSOrderPos", "ClearProductPlanning", "", oChangeArgs);
				return true;

			}
			catch (Exception ex)
			{
				sErrorMessage = String.Concat(Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht gelöscht werden:"), ex.Message);
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}
		}
		/// <summary>
		/// Deletes every type-6 row with this order in MainPosID and the matching IsConfirmed
		/// value. That covers the order's own row and the rows of all its positions, because both
		/// kinds store the order ID in MainPosID.
		/// </summary>
		internal static bool gbOrderClearProductPlanning(ClientInfo oclientinfo, PPSOrder oPPSOrder, bool bIsConfirmed)
		{
			string sSQL;
			string sErrorMessage;

			int lPPSOrderID = oPPSOrder.oMember.get_lProp("PPSOrderID", 0);

			if (lPPSOrderID == 0)
			{
				sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht gelöscht werden: Auftrag ist nicht gesetzt");
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}

			try
			{
				// Dispositionseintrag löschen
				sSQL = "MainPosID=" + lPPSOrderID + " and PlanningType=6 and IsConfirmed=" + DataTypeFunctions.glCInt(bIsConfirmed);
				DataMethods2.glDBDelete(oclientinfo, "tdProductPlanning", sSQL);
				// Event AfterClearProductPlanning
				DynamicObject oChangeArgs = new DynamicObject();
				oChangeArgs.set_Prop("OrderID", lPPSOrderID);
				SysEvents.gbRaiseAfterEventObject(oclientinfo, "PPSOrder", "ClearProductPlanning", "", oChangeArgs);
				return true;

			}
			catch (Exception ex)
			{
				sErrorMessage = String.Concat(Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht gelöscht werden:"), ex.Message);
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}
		}
		/// <summary>
		/// Sets the order's DeliveryDate from NextEnddate, then applies the
		/// DefaultPlanningNotConfirmed property of the order's configuration. A value of 1 moves
		/// the date forward to at least today plus the product's ProcurementTime in days; any other
		/// value only fills an empty date with today. Always returns true.
		/// </summary>
		internal static bool gbOrderSetState1DeliveryDate(ClientInfo oClientInfo, PPSOrder oPPSOrder)
		{
			// Liefertermin abhängig von Plannungsstart vorbesetzen
			// Quelle: Konfiguration Voreinstellung beim Planung aktivieren
			int lDefaultPlanningNotConfirmedGroup = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "DefaultPlanningNotConfirmed", oPPSOrder.oMember.get_sProp("PPSOrderConfigID", ""));
			// NextEnddate replaces any existing DeliveryDate, also when NextEnddate is missing and
			// the default value is returned.
			oPPSOrder.oMember.set_Prop("DeliveryDate", oPPSOrder.oMember.get_dtProp("NextEnddate", new DateTime(0L)));

			switch (lDefaultPlanningNotConfirmedGroup)
			{
				case 0:
					if (oPPSOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0L)) == DataTypeFunctions.dtNull)
						oPPSOrder.oMember.set_Prop("DeliveryDate", DateTime.Today);
					break;
				case 1:
					// A product without a ProcurementTime yields 0, so the date is raised at most
					// to today.
					int lProcurementTime = DataMethods.glGetDBValue(oClientInfo, "ProcurementTime", "tdProducts", String.Concat("ProductID=", oPPSOrder.oMember.get_lProp("ProductID", 0)), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
					if (oPPSOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0L)) == DataTypeFunctions.dtNull)
						oPPSOrder.oMember.set_Prop("DeliveryDate", DateTime.Today);
					// Example: a ProcurementTime of 14 and a NextEnddate three days ahead give
					// today plus 14; a NextEnddate 20 days ahead is kept.
					if (DateTime.Today.AddDays(lProcurementTime) > oPPSOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0L)))
						oPPSOrder.oMember.set_Prop("DeliveryDate", DateTime.Today.AddDays(lProcurementTime));
					break;
				default:
					if (oPPSOrder.oMember.get_dtProp("DeliveryDate", new DateTime(0L)) == DataTypeFunctions.dtNull)
						oPPSOrder.oMember.set_Prop("DeliveryDate", DateTime.Today);
					break;
			}
			return true;
		}
		#endregion VariationPoint_PPS_PPSOrder_ProductPlanning_FixedImp


		#region VariationPoint_PPS_PPSOrder_TempProductPlanning_FixedImp
		/// <summary>
		/// Temporary counterpart of the type-6 position method, using planning type 11 with the
		/// same skips and unit conversion. New rows are dated today and get IsConfirmed 0,
		/// stock-return positions keep their sign, and there is no delivery-date check.
		/// </summary>
		internal static bool gbOrderPosChangeTempProductPlanning(ClientInfo oclientinfo, PPSOrderPos oPPSOrderPos, decimal cQuantity)
		{
			string sSQL;
			string sInsert;
			int lPlanningID;
			string sUpDate;

			int lOrderID = oPPSOrderPos.oMember.get_lProp("PPSOrderID", 0);
			int lPPSOrderPosID = oPPSOrderPos.oMember.get_lProp("PPSOrderPosID", 0);
			int lReferenceKeyID = oPPSOrderPos.oMember.get_lProp("ReferenceKeyID", 0);
			int lProjectID = 0;
			int lReferenceKeyVariantID = oPPSOrderPos.oMember.get_lProp("ReferenceKeyVariantID", 0);
			// Temporary rows ignore the position's delivery date; new rows are dated today, and
			// existing rows keep the date they were created with.
			DateTime dtDeliveryDate = DateTime.Today;
			string sErrorMessage;
			bool bIsStockReturn = DataMethods.gbGetDBValue(oclientinfo, "IsStockReturn", "tdComponentPosExternalProductionTypes", String.Concat("ExternalProductionTypeID=", oPPSOrderPos.oMember.get_lProp("ExternalProduction", 0)), false, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			int lPPSOrderConfigID = DataMethods.glGetDBValue(oclientinfo, "PPSOrderConfigID", "tdPPSOrders", String.Concat("PPSOrderID=", lOrderID), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
			// Dispositionseintrag Projekt holen
			lProjectID = DataMethods.glGetDBValue(oclientinfo, "ProjectID", "tdPPSOrders", String.Concat("PPSOrderID=", lOrderID), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			if (lOrderID == 0)
			{
				sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Auftrag ist nicht gesetzt");
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}
			if (lPPSOrderPosID == 0)
			{
				sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Position ist nicht gesetzt");
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}
			if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeDocument
				|| oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
			{
				// keine Planung
				return true;
			}

			if (lReferenceKeyID == 0 && !(oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeDocument))
			{
				sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Artikel ist nicht gesetzt");
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}
			if (cQuantity == decimal.Zero)
				return true;

			if (PPSOrderFunctions.glGetPPSProperty(oclientinfo, "PPSNoPlanningExternalOrders", DataTypeFunctions.gsCStr(lPPSOrderConfigID)) != 0)
			{
				if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct && oPPSOrderPos.lIsExternalPos(oclientinfo) != 0)
					return true;
			}
			if (oPPSOrderPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent
				&& oPPSOrderPos.lReferenceIsFixed == PPSEnums.wfEnumPPSOrderReferenceIsFixed.wfEnumPPSOrderReferenceIsFixedIntegrated)
				return true;

			decimal fixed_cQuantity = 0;
			string sPosUnit = DataMethods.gsGetDBValue(oclientinfo, "PosUnit", "tdPPSOrderPositions", String.Concat("PPSOrderPosID=", lPPSOrderPosID), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

			if (ProductUnit.gbConvertToBaseUnit(oclientinfo, cQuantity, sPosUnit, lReferenceKeyID, ref fixed_cQuantity))
				cQuantity = fixed_cQuantity;

			try
			{
				// Dispositionseintrag bereits vorhanden
				sSQL = "OrderPosID=" + lPPSOrderPosID + " and MainPosID=" + lOrderID + " and PlanningType=11";
				// Type-11 rows are keyed by position and order only, so each position has at most
				// one temporary row, whatever its confirmation state.
				lPlanningID = DataMethods.glGetDBValue(oclientinfo, "PlanningID", "tdProductPlanning", sSQL, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
				if (lPlanningID == 0)
				{
					// neuer Dispositionseintrag
					lPlanningID = RecordID.glGetNextRecordID(oclientinfo, "tdProductPlanning");
					sInsert = "INSERT INTO tdProductPlanning(PlanningID,OrderPosID,PlanningType,DivisionNr,ProductID,DeliveryDate,Quantity,MainPosID,VariantID,StateID,IsConfirmed,ProjectID)VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$,$10$,$11$,$12$)";
					sInsert = StringFunctions.Replace(sInsert, "$1$", lPlanningID, true);
					sInsert = StringFunctions.Replace(sInsert, "$2$", lPPSOrderPosID, true);
					sInsert = StringFunctions.Replace(sInsert, "$3$", 11, true);
					sInsert = StringFunctions.Replace(sInsert, "$4$", oclientinfo.oClientProperties.lDivisionNr, true);
					sInsert = StringFunctions.Replace(sInsert, "$5$", lReferenceKeyID, true);
					sInsert = StringFunctions.Replace(sInsert, "$6$", DataTools.gsDate2Sql(dtDeliveryDate), true);
					sInsert = StringFunctions.Replace(sInsert, "$7$", DataTypeFunctions.Str(cQuantity), true);
					sInsert = StringFunctions.Replace(sInsert, "$8$", lOrderID, true);
					sInsert = StringFunctions.Replace(sInsert, "$9$", lReferenceKeyVariantID, true);
					sInsert = StringFunctions.Replace(sInsert, "$10$", 0, true);
					sInsert = StringFunctions.Replace(sInsert, "$11$", 0, true);
					sInsert = StringFunctions.Replace(sInsert, "$12$", lProjectID, true); // Disp-Eintrag Projekt
					if (DataMethods2.glDBExecute(oclientinfo, sInsert) == 0)
					{
						sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Fehler beim Einfügen");
						oclientinfo.oErrors.bAdd(sErrorMessage);
						return false;
					}
				}
				else
				{
					// vorhandenen Dispositionseintrag ergänzen
					sUpDate = "Quantity = Quantity + " + DataTypeFunctions.Str(cQuantity);
					if (DataMethods2.glDBUpdate(oclientinfo, "tdProductPlanning", sUpDate, "PlanningID=" + lPlanningID) == 0)
					{
						sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden: Fehler beim Aktualisieren");
						oclientinfo.oErrors.bAdd(sErrorMessage);
						return false;
					}
				}
				// Only positive sums are kept here; a sum of zero or below removes the row.
				// Example: a row of 4 followed by a delta of -6 gives -2, and the row is deleted.
				DataMethods2.glDBDelete(oclientinfo, "tdProductPlanning", "PlanningID=" + lPlanningID + " and Quantity<=0");
				// Event AfterChangeProductPlanning
				DynamicObject oChangeArgs = new DynamicObject();
				oChangeArgs.set_Prop("PlanningID", lPlanningID);
				// Uses the same event as the type-6 path, so handlers get only the planning ID to
				// tell temporary changes from regular ones.
				SysEvents.gbRaiseAfterEventObject(oclientinfo, "PPSOrderPos", "ChangeProductPlanning", "", oChangeArgs);
				return true;

			}
			catch (Exception ex)
			{
				sErrorMessage = String.Concat(Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht erstellt werden:"), ex.Message);
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}
		}
		/// <summary>
		/// Removes the temporary type-11 rows of every position of the order by MainPosID, whatever
		/// their confirmation flag. It takes a bare order ID and raises the same
		/// ClearProductPlanning event as the type-6 order clear.
		/// </summary>
		internal static bool gbOrderClearTempProductPlanning(ClientInfo oclientinfo, int lPPSOrderID)
		{
			string sSQL;
			string sErrorMessage;

			if (lPPSOrderID == 0)
			{
				sErrorMessage = Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht gelöscht werden: Auftrag ist nicht gesetzt");
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}

			try
			{
				// Dispositionseintrag löschen
				sSQL = "MainPosID=" + lPPSOrderID + " and PlanningType=11";
				DataMethods2.glDBDelete(oclientinfo, "tdProductPlanning", sSQL);
				// Event AfterClearProductPlanning
				DynamicObject oChangeArgs = new DynamicObject();
				oChangeArgs.set_Prop("OrderID", lPPSOrderID);
				SysEvents.gbRaiseAfterEventObject(oclientinfo, "PPSOrder", "ClearProductPlanning", "", oChangeArgs);
				return true;

			}
			catch (Exception ex)
			{
				sErrorMessage = String.Concat(Dictionary.gsTranslate(oclientinfo, "Der Dispositionseintrag kann nicht gelöscht werden:"), ex.Message);
				oclientinfo.oErrors.bAdd(sErrorMessage);
				return false;
			}
		}
		#endregion VariationPoint_PPS_PPSOrder_TempProductPlanning_FixedImp

	}
}
