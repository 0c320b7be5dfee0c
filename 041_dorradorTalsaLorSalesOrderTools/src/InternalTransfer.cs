/*
 * Turns a purchase order into a sales order in another division of the same system. The supplier
 * and source-division pair must be configured in tdPurchaseOrderInternalTransferSuppliers with a
 * target division and customer. gbCheckInternalTransfer decides whether a purchase order qualifies
 * and whether it was already transferred, using tdPurchaseOrdersSalesOrders. gbRunInternalTransfer
 * copies header, shipping address and positions into a new sales order, saves it and writes the
 * link row that the check reads. gbRunInternalTransfer does not look at existing links itself, so
 * the check has to run first to stop a second transfer. The run can also mark purchase positions
 * completed and re-save the purchase order, and it raises a before-save event and an after event.
 */
using System;
using dorrador.TalsaLor.Purchase.Orders;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.OrderTools
{
	public class InternalTransfer
	{
		/// <summary>
		/// Returns true only when the order exists, its supplier and division are configured, its
		/// type is allowed, and no existing sales order is linked. An unconfigured supplier returns
		/// false without an error, whereas the other failures add a translated error.
		/// </summary>
		public static bool gbCheckInternalTransfer(Sys.Data.ClientInfo oClientInfo, int lPurchaseOrderID)
		{
			Recordset rsPurchaseOrder = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "DivisionNr,SupplierID,OrderType", "tdPurchaseOrders",
				$"OrderID={lPurchaseOrderID}");

			if ( rsPurchaseOrder.EOF ) 
			{
				oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Belegs"));
				return false;
			}

			var sFilter = $"SupplierID={rsPurchaseOrder["SupplierID"].lValue} AND SourceDivisionNr={rsPurchaseOrder["DivisionNr"].lValue}";
			if ( !Sys.Data.DataMethods.gbDBExists(oClientInfo, "SupplierID", "tdPurchaseOrderInternalTransferSuppliers", sFilter) ) 
			{
				return false;
			}
			// Type 2 passes directly. Any other type must equal the general property
			// PurchaseOrderTypeForBusinessLink.
			if ( rsPurchaseOrder["OrderType"].lValue != 2 ) 
			{
				var lOrderTypeForBusinessLink = GeneralProperties.glGetGeneralProperty(oClientInfo, "PurchaseOrderTypeForBusinessLink");
				if ( rsPurchaseOrder["OrderType"].lValue != lOrderTypeForBusinessLink ) 
				{
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Für interne Streckengeschäfte können nur Bestellungen übergeben werden."));
					return false;
				}
			}
			// 0 means no link row exists, so the order may be transferred.
			var lSalesOrderId = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "SalesOrderID", "tdPurchaseOrdersSalesOrders", $"PurchaseOrderID={lPurchaseOrderID}");
			if ( lSalesOrderId == 0 ) 
			{
				return true;
			}
			// A link to a sales order that no longer exists does not block the transfer, so
			// deleting the sales order allows the transfer again. The old link row is left in
			// place.
			if ( !Sys.Data.DataMethods.gbDBExists(oClientInfo, "OrderID", "tdSalesOrders", $"OrderID={lSalesOrderId}") ) 
			{
				return true;
			}
			var sOrderNumber = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdSalesOrders",$"OrderID={lSalesOrderId}");
			 
			// $1 in the translated text is replaced by the linked sales order's number.
			var sMsg = Dictionary.gsTranslate(oClientInfo, "Dieser Beleg wurde bereits übergeben. Um ihn erneut zu übergeben, muss der Verkaufsbeleg '$1' gelöscht werden.");
			sMsg = StringFunctions.Replace(sMsg, "$1", sOrderNumber);
			oClientInfo.oErrors.bAdd(sMsg);
			return false;
		}

		/// <summary>
		/// On success returns true, with sMsg naming the new sales order. On failure returns false,
		/// with sMsg holding the reason.
		/// </summary>
		public static bool gbRunInternalTransfer(Sys.Data.ClientInfo oClientInfo, int lPurchaseOrderID, ref string sMsg)
		{
			string sSQL;
			int lTargetDivisionNr;
			int lTargetCustomerID;
			int lOrderType;
			bool bSACompleted;
			int lSalesOrderID;
			bool bCompleteAll;
			bool bPosKeepPrice;
			bool bPosText;
			Purchase.Orders.PurchaseOrder cPOrder = new Purchase.Orders.PurchaseOrder();
			SalesOrder cSOrder = new SalesOrder();

			if ( !cPOrder.gbLoad(oClientInfo, lPurchaseOrderID, false) ) 
			{
				sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden des Belegs");
				return false;
			}

			// This is the same supplier and division filter as in the check. Both target values
			// come from that row, and 0 means the column is empty or no row matched.
			var sSourceDivisionFilter = $"SupplierID={cPOrder.oMember.get_lProp("SupplierID")} AND SourceDivisionNr={cPOrder.oMember.get_lProp("DivisionNr")}";
			var sTable = "tdPurchaseOrderInternalTransferSuppliers";
			lTargetDivisionNr = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "TargetDivisionNr", sTable, sSourceDivisionFilter);
			lTargetCustomerID = Sys.Data.DataMethods.glGetDBValue(oClientInfo, "CustomerID", sTable, sSourceDivisionFilter);
			if ( lTargetDivisionNr == 0 ) 
			{
				sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Die Betriebsstätte für den internen Streckenauftrag ist nicht hinterlegt");
				return false;
			}
			if ( lTargetCustomerID == 0 ) 
			{
				sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Die Kundennummer für den internen Streckenauftrag ist nicht hinterlegt");
				return false;
			}
			if ( !cSOrder.gbNew(oClientInfo) ) 
			{
				sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Anlegen des Verkaufsbelegs");
				return false;
			}

			// The sales order type comes from InternalTransferOrderType and falls back to 2 when
			// that property is 0.
			lOrderType = Sys.Main.GeneralProperties.glGetGeneralProperty(oClientInfo, "InternalTransferOrderType");
			if ( lOrderType == 0 ) {
				lOrderType = 2;
			}

			// The target division is set before the order type is initialised and the customer
			// assigned, so both steps run with it already on the order.
			cSOrder.oMember.set_Prop("DivisionNr", lTargetDivisionNr);
			if ( !cSOrder.gbInitOrderType(oClientInfo, lOrderType) ) 
			{
				sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Initialisieren der Belegart");
				return false;
			}
			if ( !SalesOrderMethods.gbSetCustomer(oClientInfo, cSOrder, lTargetCustomerID) ) 
			{
				sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen des Kunden");
				return false;
			}

			// Both reference fields are cut to 30 characters.
			cSOrder.oMember.set_Prop("ReferenceText", StringFunctions.Left(cPOrder.oMember.get_sProp("ReferenceText"), 30));
			cSOrder.oMember.set_Prop("MainReferenceNumber", StringFunctions.Left(cPOrder.oMember.get_sProp("MainReferenceNumber"), 30));
			cSOrder.oMember.set_Prop("DeliveryDate", cPOrder.oMember.get_dtProp("DeliveryDate"));

			if ( Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "InternalTransfer_HeaderFooterText") ) {
				cSOrder.oMember.set_Prop("HeaderText", cPOrder.oMember.get_sProp("HeaderText"));
				cSOrder.oMember.set_Prop("FooterText", cPOrder.oMember.get_sProp("FooterText"));
			}

			// bSACompleted ends up true only when the shipping address has both a name and a city
			// and InternalTransferNeverCompletePos is off. For example, SAName1 "X" with an empty
			// SACity leaves it false.
			bSACompleted = false;

			cSOrder.oMember.set_Prop("SAName1", cPOrder.oMember.get_sProp("SAName1"));
			cSOrder.oMember.set_Prop("SAName2", cPOrder.oMember.get_sProp("SAName2"));
			cSOrder.oMember.set_Prop("SAStreet", cPOrder.oMember.get_sProp("SAStreet"));
			cSOrder.oMember.set_Prop("SAStreet2", cPOrder.oMember.get_sProp("SAStreet2"));
			cSOrder.oMember.set_Prop("SACountry", cPOrder.oMember.get_sProp("SACountry"));
			cSOrder.oMember.set_Prop("SAPostalCode", cPOrder.oMember.get_sProp("SAPostalCode"));
			cSOrder.oMember.set_Prop("SACity", cPOrder.oMember.get_sProp("SACity"));

			if ( cPOrder.oMember.get_sProp("SAName1").bIsNotNullOrEmpty() && cPOrder.oMember.get_sProp("SACity").bIsNotNullOrEmpty() )
			{
				bSACompleted = true;
			}

			if ( Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "InternalTransferNeverCompletePos") )
			{
				bSACompleted = false;
			}

			bCompleteAll = Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "InternalTransfer_AllPosTypes");
			bPosKeepPrice = Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "InternalTransfer_KeepPrices");
			bPosText = Sys.Main.GeneralProperties.gbGetGeneralProperty(oClientInfo, "InternalTransfer_PosTexts");

			// Each purchase position becomes a new sales position of the same numeric PosType. A
			// product position is added only if gbSetProduct succeeds, otherwise it is dropped. A
			// position without a product is added only when InternalTransfer_AllPosTypes is on.
			foreach ( PurchaseOrderPos cPOPos in cPOrder.Positions )
			{
				SalesOrderPos cSOPos = new SalesOrderPos();
				cSOPos.gbNew(oClientInfo, (Orders.PublicEnums.wfEnumSalesPosTypes)cPOPos.oMember.get_lProp("PosType"));
				if ( cPOPos.oMember.get_lProp("ProductID", 0) != 0 ) {
					if ( SalesOrderPosMethods.gbSetProduct(oClientInfo, cSOrder, cSOPos, cPOPos.oMember.get_lProp("ProductID", 0), true) ) {
						// The unit is set before the quantity, and the delivery date goes through
						// gbSetDeliveryDate rather than being set directly.
						SalesOrderPosMethods.gbSetProductUnit(oClientInfo, cSOrder, cSOPos, cPOPos.oMember.get_sProp("Unit"));
						cSOPos.oMember.set_Prop("Quantity", cPOPos.oMember.get_cProp("Quantity"));
						SalesOrderPosMethods.gbSetDeliveryDate(oClientInfo, cSOrder, cSOPos, cPOPos.oMember.get_dtProp("DeliveryDate"));
						// Variants are copied one by one, with their variant ID, quantity and base
						// quantity.
						foreach ( PurchaseOrderPosVar cPOPosVar in cPOPos.Variants ) {
							SalesOrderPosVar cSOPosVar = new SalesOrderPosVar();
							cSOPosVar.oMember.set_Prop("VariantID", cPOPosVar.oMember.get_lProp("VariantID"));
							cSOPosVar.oMember.set_Prop("Quantity", cPOPosVar.oMember.get_cProp("Quantity"));
							cSOPosVar.oMember.set_Prop("BaseQuantity", cPOPosVar.oMember.get_cProp("BaseQuantity"));
							cSOPos.Variants.Add(cSOPosVar);
						}
						if ( bPosText ) {
							cSOPos.oMember.set_Prop("Name1", cPOPos.oMember.get_sProp("Name1"));
							cSOPos.oMember.set_Prop("Name2", cPOPos.oMember.get_sProp("Name2"));
							cSOPos.oMember.set_Prop("PosText", cPOPos.oMember.get_sProp("PosText"));
						}
						// With InternalTransfer_KeepPrices on, price and discount are copied.
						// Otherwise the price is recalculated for the sales side.
						if ( bPosKeepPrice ) {
							cSOPos.oMember.set_Prop("Price", cPOPos.oMember.get_cProp("Price"));
							cSOPos.oMember.set_Prop("Discount", cPOPos.oMember.get_cProp("Discount"));
						}
						else {
							SalesOrderPosMethods.gbRefreshProductPrice(oClientInfo, cSOrder, cSOPos);
						}
						// The next position number is taken before the position is added.
						cSOPos.oMember.set_Prop("PosNumber", cSOrder.gsGetNextPositionNumber(oClientInfo));
						cSOrder.Positions.bAdd(cSOPos);
						if ( bSACompleted ) {
							// This only changes the purchase position in memory. It is stored when
							// the purchase order is saved below.
							cPOPos.oMember.set_Prop("PosCompleted1", -1);
						}
					}
				}
				else {
					if ( bCompleteAll ) {
						// Sum positions get the discount referenced by DiscountID. Every
						// non-product position copies texts, price and discount regardless of the
						// text and price settings.
						if ( cSOPos.oMember.get_lProp("PosType", 0) == (int)Orders.PublicEnums.wfEnumSalesPosTypes.cgSalesPosTypeSumPos ) {
							SalesOrderPosMethods.gbSetDiscount(oClientInfo, cSOrder, cSOPos, cPOPos.oMember.get_lProp("DiscountID", 0));
						}
						cSOPos.oMember.set_Prop("Name1", cPOPos.oMember.get_sProp("Name1"));
						cSOPos.oMember.set_Prop("Name2", cPOPos.oMember.get_sProp("Name2"));
						cSOPos.oMember.set_Prop("PosText", cPOPos.oMember.get_sProp("PosText"));
						cSOPos.oMember.set_Prop("Price", cPOPos.oMember.get_cProp("Price"));
						cSOPos.oMember.set_Prop("Discount", cPOPos.oMember.get_cProp("Discount"));
						cSOPos.oMember.set_Prop("PosNumber", cSOrder.gsGetNextPositionNumber(oClientInfo));
						cSOrder.Positions.bAdd(cSOPos);
					}
				}
			}

			DynamicObject oParams = new DynamicObject();
			oParams.set_Prop("SalesOrder", cSOrder);
			oParams.set_Prop("PurchaseOrder", cPOrder);
			// Handlers receive both orders and can change the sales order before it is saved. The
			// event's result is not checked.
			SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesOrderToolsInternalTransfer", "RunTransferSaveOrders", "", oParams);

			lSalesOrderID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, cSOrder, true);
			// 0 means the save failed. The order's Message property is appended on a new line.
			if ( lSalesOrderID == 0 ) {
				sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern des Belegs.");
				sMsg = sMsg + StringFunctions.vbCrLf() + Convert.ToString(cSOrder.oMember.get_sProp("Message"));
				return false;
			}

			// The link row is written only after a successful save, and it is the row
			// gbCheckInternalTransfer later finds.
			sSQL = "INSERT INTO tdPurchaseOrdersSalesOrders(PurchaseOrderID,SalesOrderID)"
						+ "VALUES(" + lPurchaseOrderID.ToString() + ", " + lSalesOrderID.ToString() + ") ";
			Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSQL);

			sMsg = Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Verkaufsbeleg '$1' wurde erstellt");
			sMsg = StringFunctions.Replace(sMsg, "$1", Convert.ToString(cSOrder.oMember.get_sProp("OrderNumber")));

			// The purchase order is re-saved only when positions were marked completed.
			if ( bSACompleted ) 
			{
				bool bCompleted;
				int lOrderState;
				bCompleted = false;
				// OrderState is read before the save. If it was 3, it is written again directly
				// after a successful save, so the stored state ends up 3.
				lOrderState = cPOrder.oMember.get_lProp("OrderState", 0);
				if ( lOrderState == 1 || lOrderState == 3 ) 
				{
					bCompleted = true;
				}
				// A failed save here does not change the result; the method still returns true.
				int lPOrderID = PurchaseOrderMethodsT.glSavePurchaseOrder(oClientInfo, cPOrder, true);
				if ( lPOrderID != 0 ) 
				{
					if ( lOrderState == 3 ) 
					{
						Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdPurchaseOrders", "OrderState=3", "OrderID=" + lPOrderID.ToString());
					}
				}
			}

			// The after event reuses the same parameter object, now also carrying both order IDs.
			oParams.set_Prop("SalesOrderID", lSalesOrderID);
			oParams.set_Prop("PurchaseOrderID", lPurchaseOrderID);
			SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesOrderToolsInternalTransfer", "RunInternalTransfer", "", oParams);

			return true;
		}
	}
}
