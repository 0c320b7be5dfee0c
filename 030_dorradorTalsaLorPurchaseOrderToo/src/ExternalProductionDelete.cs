/*
 * Blocks deleting a purchase order when external production orders linked to it already have stock
 * postings. OnBefore does the check, while OnAfter and OnInfo return without acting.
 */
using System;

using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;

using dorrador.TalsaLor.Purchase.Orders;

namespace dorrador.TalsaLor.Purchase.OrderTools
{
    public class ExternalProductionDelete : Sys.Main.ISysEvents2
    {
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, 
            System.Object oParam, ref bool bError, ref string sMsg)
        {
            return;
        }

        /// <summary>
        /// If the edition check fails, the method returns without cancelling, so the deletion goes
        /// ahead.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams,
            System.Object oParam, ref bool bCancel, ref string sMsg)
        {
            // 2014.03.11, Ticket:46190
            if (!Editions.gbCheckDBEditions(oClientInfo, "WWS256"))
                return;

            // oParam must be a PurchaseOrder, or the cast throws; a null value fails at
            // oPO.lOrderID.
            dorrador.TalsaLor.Purchase.Orders.PurchaseOrder oPO = (PurchaseOrder)oParam;

            // External production orders with stock postings block the deletion
            if (DataMethods.gbDBExists(oClientInfo, "tdExternalProductionOrders.PurchaseOrderID",
                "tdExternalProductionOrders inner join tdExternalProductionOrderSessions on "
                + "tdExternalProductionOrders.OrderID = tdExternalProductionOrderSessions.OrderID",
                "PurchaseOrderID=" + oPO.lOrderID.ToString() + " AND StockSessionID<>0",
                wfEnumDataSources.wfDataSourceClient))
            {
                // One matching row is enough. For example, order 42 with one session whose
                // StockSessionID is 0 is not blocked, but a second session with a nonzero id
                // blocks it.
                bCancel = true;
                // The message goes through the dictionary translation, so users see it in their
                // own language.
                sMsg = Dictionary.gsTranslate(oClientInfo, 
                    "Für diesen Beleg existieren bereits Fremdfertigungsaufträge mit Lagerbuchungen.");
            }
        }
        
        /// <summary>
        /// Does nothing and leaves sMsg unchanged.
        /// </summary>
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, 
            System.Object oParam, ref string sMsg)
        {
            return;
        }
    }
}
