/*
 * Collects the item IDs of one server-process batch and hands them to
 * ShipmentCarrier.bCreateShipment as a single comma-joined list when the batch closes. The item
 * list is the raw parameter string, and each processed item is stored as a key in oBatchItems.
 * bCloseBatch reads the carrier name and tracking mode from two client values that
 * bCloseServerProcess later clears. The process is therefore stateful between bProcessItem and
 * bCloseBatch, and the two client values must be set before a batch is closed.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Shipment
{
    class SendShipmentProcess : IServerProcess
    {
        /******************************************************************
       * 
       * Sendet die Shipments an den Versanddienstleister. 
       * 
       ******************************************************************/
        private Dictionary<string, string> oBatchItems = new Dictionary<string, string>();
        private string sShippingCarrier = "";

        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            sItemList = sParams;
            return true;
        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            // Dictionary.Add throws ArgumentException if the same item ID is processed twice in
            // one batch.
            oBatchItems.Add(sItemID, sItemID);          
            return true;
        }
        
        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            String sShippingCarrier = ClientValues.gsGetClientValue(oClientInfo, "salesorderinfo_Interface_ShippingCarrier");
            String sTrackingOrders = ClientValues.gsGetClientValue(oClientInfo, "salesorderinfo_Interface_TrackingOrders");
            // Tracking mode is switched on by any non-empty TrackingOrders value; the value's
            // content is not otherwise used here.
            bool bTrackingNumber = sTrackingOrders.bIsNotNullOrEmpty();

            string sOrdersToStore = "";
            // Builds the list with no leading comma, e.g. keys A, B, C give "A,B,C", in the
            // dictionary's enumeration order.
            foreach (var item in oBatchItems)
            {
                if (sOrdersToStore.Equals(""))
                {
                    sOrdersToStore += item.Key;
                }
                else
                {
                    sOrdersToStore = sOrdersToStore + "," + item.Key;
                }                
            }

            // An empty batch makes no carrier call and still reports success.
            if (!sOrdersToStore.Equals(""))
            {
                ShipmentCarrier.bCreateShipment(oClientInfo, sShippingCarrier, sOrdersToStore, bTrackingNumber);
            }
           
            return true;
        }
        
        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            return true;
        }
        
        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            return true;
        }
        
        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            // Both client values are cleared whether or not the process was cancelled, so the next
            // run starts without a carrier or tracking flag.
            ClientValues.gbClearClientValue(oClientInfo, "salesorderinfo_Interface_ShippingCarrier");
            ClientValues.gbClearClientValue(oClientInfo, "salesorderinfo_Interface_TrackingOrders");
            return true;
        }
    }
}
