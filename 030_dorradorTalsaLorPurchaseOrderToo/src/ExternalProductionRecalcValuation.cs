/*
 * Supplies a recalculated per-unit price for a purchase order position that belongs to an external
 * production order, through the OnBefore hook of an event handler; OnAfter and OnInfo do nothing.
 * OnBefore reads the order and position from the event's parameter object. It finds the external
 * production order by the position's main position ID, asks ExternalProductionMethods for the
 * valuation price, and writes the result back as NewPrice on the same parameter object.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.TalsaLor.Stock.StockMain;
using dorrador.TalsaLor.Purchase.Orders;
using wfPurchaseOrders = dorrador.TalsaLor.Purchase.Orders;
using wfStockMovement = dorrador.TalsaLor.Stock.StockMovement;



namespace dorrador.TalsaLor.Purchase.OrderTools
{
    internal class ExternalProductionRecalcValuation : ISysEvents2
    {
        
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, Object oParam, ref bool bError, ref String sMsg)
        {
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, Object oParam, ref bool bCancel, ref String sMsg)
        {
            DynamicObject oPrm = (DynamicObject)oParam;
            PurchaseOrder oOrder = (PurchaseOrder)oPrm.vntProp("Order");
            PurchaseOrderPos oOrderPos = (PurchaseOrderPos)oPrm.vntProp("OrderPos");
            int lMainPosID = 0;
            decimal cSessionValue = decimal.Zero;
            int lExternalProductionOrderID = 0;

            lMainPosID = oOrderPos.oMember.lProp("MainPosID", 0);


            lExternalProductionOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", DBTables.tdExternalProductionOrders, $"PurchaseOrderMainPosID={lMainPosID}", 0);
            // An OrderID of 0 means no external production order points at this main position, so
            // the handler returns and leaves NewPrice unset.
            if (lExternalProductionOrderID == 0)
                return;
			cSessionValue = ExternalProductionMethods.gcGetStockValuationPrice(oClientInfo, lExternalProductionOrderID, oOrder, oOrderPos);
            // Only a positive valuation is written. It is divided by BaseQuantity when that is
            // positive, e.g. 150 over a base quantity of 50 gives a NewPrice of 3; with a base
            // quantity of 0 the undivided 150 is written.
            if (cSessionValue > decimal.Zero)
            {
                var cBaseQuantity = oOrderPos.oMember.cProp("BaseQuantity", decimal.Zero);
                if (cBaseQuantity > decimal.Zero)
                    cSessionValue /= cBaseQuantity;
                oPrm.set_Prop("NewPrice", cSessionValue);
            }
           
        }
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, Object oParam, ref String sMsg)
        {
        }
    }
}
