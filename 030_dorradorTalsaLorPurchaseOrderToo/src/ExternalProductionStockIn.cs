/*
 * Sets the stock-in price of a stock session position from the valuation of the linked external
 * production order. OnBefore takes the purchase order, the purchase order position and the session
 * position from the event's parameter object. It acts only when the session position's movement
 * type is AddStockExternalProduction; other movements, and positions without an external
 * production order, pass through unchanged. OnAfter and OnInfo are empty.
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
    public class ExternalProductionStockIn : ISysEvents2
    {
        
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, Object oParam, ref bool bError, ref String sMsg)
		{

        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, Object oParam, ref bool bCancel, ref String sMsg)
        {
            DynamicObject oPrm = (DynamicObject)oParam;
            PurchaseOrder oOrder = (PurchaseOrder)oPrm.vntProp("PurchaseOrder");
            PurchaseOrderPos oOrderPos = (PurchaseOrderPos)oPrm.vntProp("PurchaseOrderPos");
            StockSessionPos oSessionPos = (StockSessionPos)oPrm.vntProp("SessionPos");
            int lMainPosID = 0;
            decimal cSessionValue = decimal.Zero;
            int lExternalProductionOrderID = 0;

            if (oSessionPos.oProperties.lProp("MovementType", 0) == (int)wfEnumStockMovementType.AddStockExternalProduction)
            {
                // The external production order is found through the position's MainPosID; an
                // OrderID of 0 means none exists, and the session price is left as it was.
                lMainPosID = oOrderPos.oMember.lProp("MainPosID", 0);
				lExternalProductionOrderID = DataMethods.glGetDBValue(oClientInfo, "OrderID", DBTables.tdExternalProductionOrders, "PurchaseOrderMainPosID="+ lMainPosID, 0);
				if (lExternalProductionOrderID == 0)
                    return;
                cSessionValue = ExternalProductionMethods.gcGetStockValuationPrice(oClientInfo, lExternalProductionOrderID, oOrder, oOrderPos);
                // Price is first set to the total valuation. When the position's Quantity is
                // non-zero, it is then replaced by that total divided by Quantity, e.g. 200 over a
                // quantity of 8 gives 25; with a quantity of 0 the total stays as the price.
                oSessionPos.oProperties.set_Prop("Price", cSessionValue);
                if (oOrderPos.oMember.cProp("Quantity", decimal.Zero) != decimal.Zero)
                    oSessionPos.oProperties.set_Prop("Price", oSessionPos.oProperties.cProp("Price", decimal.Zero) / oOrderPos.oMember.cProp("Quantity", decimal.Zero) );
                    
            }
        }
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, Object oParam, ref String sMsg)
        {
            
        }
    }
}
