/*
 * Records confirmed delivery dates and confirmation texts for purchase order positions and their
 * order header, writing through update calls built from string field lists and where clauses. The
 * per-position date method does most of the work. A non-empty date confirms the position, counts
 * real date changes, copies the date into planning rows of type 1 with the same MainPosID, and
 * gives the header today's date if it has none. An empty date reverses those steps. The order-wide
 * methods load the IDs of undeleted positions of type 1 or 2 and call the per-position method for
 * each one.
 */
using System;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Purchase.OrderTools
{
    public class DeliveryDateConfirmTools
    {
        /// <summary>
        /// Converts sDate and writes it straight into the header's DeliveryDateConfirmation; it
        /// raises no events and leaves positions untouched.
        /// </summary>
        public static string gsSetConfirmOrderDate(ClientInfo oClientInfo, Int32 lOrderID, String sDate)
        {
            DateTime tDate = DataTypeFunctions.gdtCDate(sDate);
            

            String sFieldList = "DeliveryDateConfirmation=" + DataTools.gsDate2Sql(tDate);
            String sWhere = "OrderID=" + lOrderID.ToString();
            DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders", sFieldList, sWhere);

            return "OK;";
			
        }

		public static string gsSetConfirmDate(ClientInfo oClientInfo, Int32 lOrderPosID, String sDate) 
		{
			DateTime tDate;
			String sFieldList, sWhere;
			Boolean bConfirmed;
			// An empty date undoes a confirmation, and a position that is not confirmed is left
			// unchanged.
			if (sDate.bIsNullOrEmpty())
			{
				sWhere = "OrderPosID=" + lOrderPosID.ToString();
				bConfirmed = DataMethods.gbGetDBValue(oClientInfo, "DeliveryDateConfirmed", "tdPurchaseOrderPos", sWhere, false);
				if (!bConfirmed)
					return "OK;";

				// Restores the requested date, which the confirm branch saved into
				// DeliveryRequestDate on the first confirmation.
				sFieldList = "DeliveryDate=DeliveryRequestDate";
				DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrderPos", sFieldList, sWhere);
				DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrderPos", "DeliveryDateConfirmed=0", sWhere);

				// Reads the restored date back so the planning rows get the same value and lose
				// their confirmed mark.
				tDate = DataMethods.gdtGetDBValue(oClientInfo, "DeliveryDate", "tdPurchaseOrderPos", sWhere);
				Int32 lMainPosID = DataMethods.glGetDBValue(oClientInfo, "MainPosID", "tdPurchaseOrderPos", sWhere);
				DataMethods2.glDBUpdate(oClientInfo, "tdProductPlanning", "DeliveryDate=" + DataTools.gsDate2Sql(tDate) + ",IsConfirmed=0", "PlanningType=1 AND MainPosID=" + lMainPosID.ToString());	

				Int32 lOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdPurchaseOrderPos", sWhere);
				// Confirmed rows hold -1 and unconfirmed rows hold 0, so MIN stays -1 (true) while
				// any position of the order is still confirmed. The header date is cleared only
				// once none are.
				bConfirmed = DataMethods.gbGetDBValue(oClientInfo, "MIN(DeliveryDateConfirmed)", "tdPurchaseOrderPos", "OrderID=" + lOrderID.ToString());
				if (!bConfirmed)
					DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders", "DeliveryDateConfirmation=NULL", "OrderID=" + lOrderID.ToString());

				return "OK;";
			}
			else
			{
				tDate = DataTypeFunctions.gdtCDate(sDate);
				if (!DataTypeFunctions.gbDate(tDate))
					return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein gültiges Datum an.");

				//Alle BeforeEvents ausführen...
				String sMsg = "";
				DynamicObject oInfo = new DynamicObject();
				oInfo.set_Prop("OrderPosID", lOrderPosID);
				oInfo.set_Prop("Date", tDate);
				// Before-event handlers can veto the change, and their message is then returned in
				// place of "OK;".
				if (!SysEvents.gbRaiseBeforeEventObject(oClientInfo, "PurchaseOrderPos", "SetDeliveryDateConfirm", "", oInfo, ref sMsg))
					return sMsg;
				//Ende BeforeEvents

				//Nur auf vorherigem bestätigten Wert bleiben
				sWhere = "OrderPosID=" + lOrderPosID.ToString();
				// On the first confirmation the current date is saved into DeliveryRequestDate
				// before it is overwritten, so the empty-date branch can restore it. A position
				// that is already confirmed keeps its earlier saved date.
				bConfirmed = DataMethods.gbGetDBValue(oClientInfo, "DeliveryDateConfirmed", "tdPurchaseOrderPos", sWhere);
				if (!bConfirmed)
				    DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrderPos", "DeliveryRequestDate=DeliveryDate, DeliveryDateConfirmed=-1", sWhere);

				DateTime tOldDate = DataMethods.gdtGetDBValue(oClientInfo, "DeliveryDate", "tdPurchaseOrderPos", sWhere);
				int lCount = DataMethods.glGetDBValue(oClientInfo, "CountDeliveryDateChange", "tdPurchaseOrderPos", sWhere);
				// Confirming the date that is already stored leaves a count of 3 at 3, while a
				// different date makes it 4.
				if (tOldDate != tDate) lCount++;
				
				sFieldList = "DeliveryDate=" + DataTools.gsDate2Sql(tDate) + ",";
				sFieldList = sFieldList + "CountDeliveryDateChange=" + lCount.ToString();
				DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrderPos", sFieldList, sWhere);

				Int32 lMainPosID = DataMethods.glGetDBValue(oClientInfo, "MainPosID", "tdPurchaseOrderPos", sWhere);
				DataMethods2.glDBUpdate(oClientInfo, "tdProductPlanning", "DeliveryDate=" + DataTools.gsDate2Sql(tDate) + ",IsConfirmed=-1", "PlanningType=1 AND MainPosID=" + lMainPosID.ToString());	

				//Lieferdatume Kopfdaten setzen ggf...
				Int32 lOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdPurchaseOrderPos", sWhere);
				// The IS NULL condition keeps the header's first confirmation day, so later
				// confirmations never move it.
				DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders", "DeliveryDateConfirmation=" + DataTools.gsDate2Sql(DateTime.Today), "OrderID=" + lOrderID.ToString() + " AND DeliveryDateConfirmation IS NULL");
				
				//Alle AfterEvents ausführen...
				oInfo = new DynamicObject();
				oInfo.set_Prop("OrderPosID", lOrderPosID);
				oInfo.set_Prop("Date", tDate);
				SysEvents.gbRaiseAfterEventObject(oClientInfo, "PurchaseOrderPos", "SetDeliveryDateConfirm", "", oInfo);
				// An after-event handler can set Return to replace the result with its own Result
				// string.
				if (oInfo.get_bProp("Return", false))
					return oInfo.get_sProp("Result", "");
				//Ende AfterEvents

				return "OK;";
			}
		}

		public static string gsSetAllConfirmDates(ClientInfo oClientInfo, Int32 lOrderID, String sDate) 
		{
			DateTime tDate = DataTypeFunctions.gdtCDate(sDate);
			// Checking the date once here makes an invalid date fail before any position is
			// touched.
			if (!DataTypeFunctions.gbDate(tDate))
				return Dictionary.gsTranslate(oClientInfo, "Bitte geben Sie ein gültiges Datum an.");

			// Each matching position gets the same sDate, and the per-position results, vetoes
			// included, are ignored.
			String sWhere = "OrderID=" + lOrderID.ToString() + " AND (PosType=1 OR PosType=2)  AND PosDeleted=0";
			FastRecordset fr = DataMethods.gfrsGetFastRecordset(oClientInfo, "OrderPosID", "tdPurchaseOrderPos", sWhere);
			while (!fr.EOF)
			{
				gsSetConfirmDate(oClientInfo, fr[0].lValue, sDate);
				fr.MoveNext();
			}
			return "OK;";
		}

		public static string gsSetConfirmText(ClientInfo oClientInfo, Int32 lOrderPosID, String sText) 
		{
			String sWhere = "OrderPosID=" + lOrderPosID.ToString();
			String sFieldList = "DeliveryDateConfirmationText=" + sText.gs2Sql();
			DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrderPos", sFieldList, sWhere);
        
			return "OK;";
		}        

		public static string gsSetAllConfirmTexts(ClientInfo oClientInfo, Int32 lOrderID, String sText) 
		{
			// Uses the same position filter as the date fan-out and returns "OK;" whatever each
			// update did.
			String sWhere = "OrderID=" + lOrderID.ToString() + " AND (PosType=1 OR PosType=2)  AND PosDeleted=0";
			FastRecordset fr = DataMethods.gfrsGetFastRecordset(oClientInfo, "OrderPosID", "tdPurchaseOrderPos", sWhere);
			while (!fr.EOF)
			{
				gsSetConfirmText(oClientInfo, fr[0].lValue, sText);
				fr.MoveNext();
			}
			return "OK;";
		}        
	}
}
