/*
 * Runs on a timer event to refresh DPD tracking statuses, with the whole run placed in OnBefore
 * while OnAfter and OnInfo do nothing. It takes an exclusive system lock so that only one run
 * proceeds at a time. It reads the update interval from tdShipmentCarriers and compares it with
 * the newest tdShipmentCarrierLog entry. When the interval has passed, it queries tracking numbers
 * through mrsGetTrackingNumbers and sends each one through ShipmentCarrier.bCreateShipment in
 * tracking mode, then releases the lock by name and carrier.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using wfSysPublicEnums= dorrador.Sys.Data.PublicEnums;
using wfPublicEnums = dorrador.Sys.Main.PublicEnums;

namespace dorrador.TalsaLor.Sales.Shipment
{
    public class ShipmentTimerService: ISysEvents2
    {
        /******************************************************************
        * 
        * Hintegrund Timerservice um den Trackingstatus
        * zu Delivery Nummern abzugleichen.
        * 
        ******************************************************************/
        #region ISysEvent
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {            
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            string sLockID = "";
            //Nur eine asynchrone Synchronisation zulassen
            string shipmentCarrier = "DPD";
            // If the lock is held elsewhere, the handler returns at once without work or release;
            // sLockID is filled by the call but not used afterwards.
            if (!SysLocks.gbSetSysLock(oClientInfo, wfPublicEnums.wfEnumSysLockTypes.wfSysLockTypeExclusive, "TimerUpdateShipment", shipmentCarrier, ref sLockID))
            {
                return;
            }

            // The interval is read in minutes, with 0 when no value is found; zero or a negative
            // value skips the update but still releases the lock.
            int lMaxTimerMinutes = DataMethods.glGetDBValue(oClientInfo, "TrackingStatusTimerUpdate", "tdShipmentCarriers",
                                    "ShipmentCarrier =" + shipmentCarrier.gs2Sql(),0, wfSysPublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lMaxTimerMinutes > 0)
            {
                //Wenn der Timer aktiv ist, dann pruefung ob Interval zwischen gestartet und letzer Fahrt ausreicht
                DateTime dLastTimeRun = DataMethods.gdtGetDBValue(oClientInfo,"ISNULL(max(EntryDate),'20200101')","tdShipmentCarrierLog","ShipmentCarrier="+shipmentCarrier.gs2Sql(), new DateTime(), wfSysPublicEnums.wfEnumDataSources.wfDataSourceClient);
                // Example: interval 60 and newest log entry 45 minutes old gives 45 > 60, false,
                // so nothing runs; at 61 minutes the update starts.
                if ((DateTime.Now - dLastTimeRun).TotalMinutes > lMaxTimerMinutes)
                {
                    //Holt alle Versandnummern nach Filterkriterien
                    Recordset rsTrackingNumbers = mrsGetTrackingNumbers(oClientInfo, shipmentCarrier);
                    // An empty result is only logged; the loop below then does not run.
                    if (rsTrackingNumbers.RecordCount == 0)
                    {
                        Tools.bWriteCarrierErrorLog(oClientInfo, "0", Dictionary.gsTranslate(oClientInfo, "TrackingStatus Update - keine Trackingnummern zum Aktualisieren gefunden"), "", "DPD");
                    }

                    while (!rsTrackingNumbers.EOF)
                    {                        
                        string sTrackNumber = rsTrackingNumbers["ParcelTrackingNumber"].sValue;
                        
                        // The return value is not checked, so a failed number does not stop the
                        // remaining ones; each call also raises the CreateShipment before-event.
                        ShipmentCarrier.bCreateShipment(oClientInfo, shipmentCarrier, sTrackNumber, true);

                        rsTrackingNumbers.MoveNext();
                    }
                }
            }

            SysLocks.gReleaseSysLock(oClientInfo, "TimerUpdateShipment", shipmentCarrier);
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }
        
        /// <summary>
        /// Gibt die Trackingnummern nach dem Parametrisierten TrackingstatusOffset-Wert TransferDate zurueck.
        /// </summary>
        private Recordset mrsGetTrackingNumbers(ClientInfo oClientInfo, string sShipmentCarrier)
        {
            // The date column for the filter defaults to the order delivery date and switches to
            // the delivery transfer date when TrackingStatusTransferDate is non-zero.
            string sFieldPaymentState = "tdSalesOrders.DeliveryDate";
            string sFields;
            string sTables;
            string sFilter;
            string sOrderBy;

            Recordset recShipmentCarrierParam = DataMethods.grsGetDBRecordsetCache(oClientInfo,
                                "*",
                                "tdShipmentCarriers",
                                "ShipmentCarrier=" + sShipmentCarrier.gs2Sql(),
                                "", "", wfSysPublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The offset is added to today, so a negative value looks back, e.g. -14 selects rows
            // dated on or after 14 days before today.
            int iAdd = recShipmentCarrierParam["TrackingStatusDeliveryOffset"].lValue;

            if (recShipmentCarrierParam["TrackingStatusTransferDate"].lValue != 0)
            {
                sFieldPaymentState = "tdDeliveries.TransferDate";
            }

            //Felder in der Such
            sFields = "COALESCE(tdSalesOrderPackages.TrackingID,tdSalesOrders.ParcelTrackingNumber) as ParcelTrackingNumber"
                    ;
            // The delivery join only matches rows with TransferType 0 whose TrackingId equals the
            // order's parcel tracking number.
            sTables = "tdSalesOrders WITH (NOLOCK) " +
                    "LEFT JOIN tdSalesOrderTypes ON tdSalesOrders.OrderType = tdSalesOrderTypes.OrderType " +
                    "LEFT JOIN tdSalesOrderPackages ON tdSalesOrderPackages.SalesOrderID = tdSalesOrders.OrderID " +
                    "LEFT JOIN tdDeliveries ON tdDeliveries.OrderID=tdSalesOrders.OrderID AND tdDeliveries.TransferType=0 AND tdSalesOrders.ParcelTrackingNumber = tdDeliveries.TrackingId "+
                    "LEFT JOIN tdShipmentConditions ON tdShipmentConditions.ShipmentCondName = tdSalesorders.ShipmentCondition "+
                    "LEFT JOIN tdShipmentCarriers ON tdShipmentConditions.ShipmentCarrier = tdShipmentCarriers.ShipmentCarrier "+
                    "LEFT JOIN (Select* from tdShipmentCarrierProducts where tdShipmentCarrierProducts.ShipmentCondition is not null) as tdShipmentCarrierProducts ON tdShipmentCarrierProducts.ShipmentCondition = tdShipmentConditions.ShipmentCondName";

            // Rows must belong to the given carrier, have OrderState above 0, a non-empty tracking
            // number and the bit with value 2 set in StateOutput.
            sFilter = "tdShipmentConditions.ShipmentCarrier= " + sShipmentCarrier.gs2Sql() +
                        " AND OrderState > 0 "+
                        "AND ParcelTrackingNumber <> '' " +
                        "AND (StateOutput & 2)<>0 " +
                        "AND "+ sFieldPaymentState + ">=" + DateTime.Today.AddDays(iAdd).gs2Sql(); //Ermittelte Anzahl der Tage von der Zahlung zurueck ziehen und dann nach gesetzten Parametern der Trackingnummern rausholen
            
            //Sortierung
            sOrderBy = "COALESCE(tdSalesOrderPackages.TrackingID,tdSalesOrders.ParcelTrackingNumber)";

            Recordset recTracking = DataMethods.grsGetDBRecordset(oClientInfo,
                                    sFields,
                                    sTables,
                                    sFilter,
                                    sOrderBy,
                                    "", wfSysPublicEnums.wfEnumDataSources.wfDataSourceClient);
            return recTracking;
        }
        #endregion
    }
}
