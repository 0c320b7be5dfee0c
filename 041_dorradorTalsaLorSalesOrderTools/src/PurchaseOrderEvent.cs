/*
 * Copies purchase prices into the sales order positions that a purchase order refers to, after a
 * purchase order event. OnAfter acts only when the parameter string is "-1", one of two general
 * properties is on and the purchase order type matches that property. It then walks each purchase
 * position's references to sales order positions and keeps one loaded sales order at a time. It
 * sets valuation prices on that order's positions and saves the order whenever a price changed.
 * OnBefore and OnInfo are empty and exist only to satisfy ISysEvents2.
 */
using System.Collections.Generic;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.TalsaLor.Purchase.Orders;

namespace dorrador.TalsaLor.Sales.OrderTools
{
    public class PurchaseOrderEvent : ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            // Returns at once unless sParams is exactly "-1", so any other value, null included,
            // leaves sales orders untouched.
            if (sParams != "-1") return;
            Purchase.Orders.PurchaseOrder oPurchaseOrder;
            bool bRewriteSaleValuationPrice = GeneralProperties.gbGetGeneralProperty(oClientInfo, "RewritePurchasePricesToSales", false);
            bool bRewriteInvoiceSaleValuationPrice = GeneralProperties.gbGetGeneralProperty(oClientInfo, "RewriteInvoicePurchasePricesToSales", false);
            // Both properties default to false, so nothing is rewritten unless one of them is
            // configured.
            if (!bRewriteSaleValuationPrice && !bRewriteInvoiceSaleValuationPrice) return;
            oPurchaseOrder = (Purchase.Orders.PurchaseOrder)oParam;
            // The type comes from the StateOutput column of tdPurchaseOrderTypes for this order's
            // OrderType, not from OrderType itself. A stock-in type qualifies only with the first
            // property, and the two invoice types only with the second.
            int lOrderType = DataMethods.glGetDBValue(oClientInfo, "StateOutput", "tdPurchaseOrderTypes", "OrderType=" + oPurchaseOrder.oMember.get_lProp("OrderType", 0));
            bool bProcessPurchasePrices = false;
            if (bRewriteSaleValuationPrice && lOrderType == (int)MasterDataProperties.wfEnumPurchaseOrderType.StockIn)
            {
                bProcessPurchasePrices = true;
            }
            if (bRewriteInvoiceSaleValuationPrice && (lOrderType == (int)MasterDataProperties.wfEnumPurchaseOrderType.InvoiceShort || lOrderType == (int)MasterDataProperties.wfEnumPurchaseOrderType.InvoiceLong))
            {
                bProcessPurchasePrices = true;
            }
            if (!bProcessPurchasePrices) return;
            int lSalesOrderPosID;
            int lSalesOrderID = 0;
            // lOldSalesOrderID and oSalesOrder act as a one-order cache. References are applied to
            // the currently loaded order until one of them points to a different order ID.
            int lOldSalesOrderID = 0;
            SalesOrder oSalesOrder = null;
            SalesOrderPos oSalesPos;
            bool bStateOutput;
            // Tracks changes on the cached order only and is reset whenever a new order is loaded,
            // so an order whose prices did not change is never saved.
            bool bAnyPriceSet = false;
            foreach (PurchaseOrderPos oPurchasePos in oPurchaseOrder.Positions)
            {
                foreach (PurchaseOrderPosRef oPurchasePosRef in oPurchasePos.PosReferences)
                {
                    lSalesOrderPosID = 0;
                    // References of any other type leave lSalesOrderPosID at 0 and are skipped.
                    if (oPurchasePosRef.lReferenceType == (int)MasterDataProperties.wfEnumPurchaseOrderPosReferenceType.SalesOrderPos)
                    {
                        lSalesOrderPosID = oPurchasePosRef.lReferenceID;
                    }
                    if (lSalesOrderPosID != 0)
                    {
                        lSalesOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", "tdSalesOrderPos", "OrderPosID=" + lSalesOrderPosID);
                        if (lSalesOrderID != 0)
                        {
                            if (lOldSalesOrderID != lSalesOrderID)
                            {
                                // Before switching orders, the previously cached order is saved if
                                // a price changed. References to the same order that are not
                                // consecutive make it be saved and loaded again.
                                if (bAnyPriceSet && oSalesOrder != null)
                                {
                                    // The state is read before the first save. Finalized or
                                    // Checked orders get a second save with true, and only a
                                    // result of 0 from that second save is reported as an error.
                                    bStateOutput = oSalesOrder.oMember.get_lProp("OrderState", 0) == (int)SalesOrderProperties.wfEnumSalesOrderState.Finalized || oSalesOrder.oMember.get_lProp("OrderState", 0) == (int)SalesOrderProperties.wfEnumSalesOrderState.Checked;
                                    SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false);
                                    if (bStateOutput)
                                    {
                                        if (SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true) == 0)
                                        {
                                            bError = true;
                                            // A failure does not stop the loop. bError is never
                                            // reset here, and sMsg keeps only the last failing
                                            // order's number and Message.
                                            sMsg = Dictionary.gsTranslate(oClientInfo, "Referenzierter Verkaufsbeleg") + " " + oSalesOrder.oMember.get_sProp("OrderNumber", "") + ": " + oSalesOrder.oMember.get_sProp("Message", "");
                                        }
                                    }
                                }
                                oSalesOrder = new SalesOrder();
                                // On a failed load, all three variables are cleared so the check
                                // below skips this reference. lOldSalesOrderID keeps the previous
                                // ID, so a later reference to the same order retries the load.
                                if (!oSalesOrder.gbLoad(oClientInfo, lSalesOrderID, false))
                                {
                                    oSalesOrder = null;
                                    lSalesOrderID = 0;
                                    lSalesOrderPosID = 0;
                                }
                                else
                                {
                                    lOldSalesOrderID = lSalesOrderID;
                                }
                                bAnyPriceSet = false;
                            }
                        }
                    }
                    if (lSalesOrderPosID != 0 && lSalesOrderID != 0 && oSalesOrder != null)
                    {
                        oSalesPos = SalesOrderPosMethods.goGetPosition(oClientInfo, oSalesOrder, lSalesOrderPosID);
                        if (oSalesPos != null)
                        {
                            // Price per base unit: InternalTurnover 120 with BaseQuantity 40 gives
                            // 3. With BaseQuantity 0, the total of 120 is used unchanged.
                            decimal cValuationPrice = oPurchasePos.oMember.get_cProp("InternalTurnover", decimal.Zero);
                            decimal cBaseQuantity = oPurchasePos.oMember.get_cProp("BaseQuantity", decimal.Zero);
                            if (cBaseQuantity != 0) cValuationPrice = cValuationPrice / cBaseQuantity;
                            DynamicObject oParams = new DynamicObject();
                            oParams.set_Prop("PurchaseOrder", oPurchaseOrder);
                            oParams.set_Prop("SalesOrder", oSalesOrder);
                            oParams.set_Prop("SalesPos", oSalesPos);
                            oParams.set_Prop("ValuationPrice", cValuationPrice);

                            // Subscribers of SalesOrderTools.PurchaseOrderEvent/SetValuationPrice
                            // may replace ValuationPrice in oParams, and the value read back
                            // afterwards is the one that gets written.
                            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesOrderTools.PurchaseOrderEvent", "SetValuationPrice", "", oParams);

                            cValuationPrice = oParams.get_cProp("ValuationPrice", decimal.Zero);
                            // Only a price that differs marks the order as changed, so a repeated
                            // run with equal prices causes no save.
                            if (cValuationPrice != oSalesPos.oMember.get_cProp("ValuationPrice", decimal.Zero))
                            {
                                oSalesPos.oMember.set_Prop("ValuationPrice", cValuationPrice);
                                bAnyPriceSet = true;
                            }
                        }
                    }
                }
            }
            // Saves the last cached order, which the save inside the loop never reaches, with the
            // same two-step save and error handling.
            if (bAnyPriceSet && oSalesOrder != null)
            {
                bStateOutput = oSalesOrder.oMember.get_lProp("OrderState", 0) == (int)SalesOrderProperties.wfEnumSalesOrderState.Finalized || oSalesOrder.oMember.get_lProp("OrderState", 0) == (int)SalesOrderProperties.wfEnumSalesOrderState.Checked;
                SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, false);
                if (bStateOutput)
                {
                    if (SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true) == 0)
                    {
                        bError = true;
                        sMsg = Dictionary.gsTranslate(oClientInfo, "Referenzierter Verkaufsbeleg") + " " + oSalesOrder.oMember.get_sProp("OrderNumber", "") + ": " + oSalesOrder.oMember.get_sProp("Message", "");
                    }
                }
            }
        }

        /// <summary>
        /// Intentionally empty; the interface requires it and it never sets bCancel.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
    }
}
