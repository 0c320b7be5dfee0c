/*
 * Timer-driven background jobs for the shop connector, each doing its work in OnBefore.
 * TimerOrderImport pulls new orders from every shop with automatic order import switched on and
 * can turn them into sales orders. TimerStockExport pushes queued stock rows from tdSCStocks to
 * shops that export stocks. TimerProductProfile ends a running export profile or starts one due
 * profile per tick, and TimerPurge clears log entries per shop about once a day. The per-shop jobs
 * pace themselves with last-execution timestamps kept on the shop configuration or shop row, and
 * exceptions are written to the shop connector log rather than passed back to the caller.
 */
using System;
using System.Linq;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;


namespace dorrador.FrontendApp.ShopConnector
{
    #region "TimerOrderImport"
    /// <summary>
    /// Imports orders on each timer tick for shops with AutomaticOrderImportActive = -1.
    /// </summary>
    public class TimerOrderImport : ISysEvents
    {
        
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bCancel, ref string sMsg)
        {
            FastRecordset oFrs2 = DataMethods.gfrsGetFastRecordset(oClientInfo, "ShopID", "tdSCShops", "AutomaticOrderImportActive=-1", "", "");
            // The try covers the whole loop, so an exception for one shop ends the run for every
            // shop after it until the next tick.
            try
            {
                while (!oFrs2.EOF)
                {
                    ShopConnectorConfig osc = new ShopConnectorConfig();
                    osc.bLoad(oClientInfo, oFrs2[0].lValue);

                    #region read Properties
                    // A TimerOrderImport value of 0 (unset) falls back to a 10-minute interval.
                    int lTimerOrderImport = osc.oMember.get_lProp("TimerOrderImport", 0);
                    if (lTimerOrderImport == 0)
                    {
                        lTimerOrderImport = 10;
                    }
                    // The default new DateTime(0) makes a shop that has never run due at once.
                    DateTime dtLastTimerOrderImport = osc.oMember.get_dtProp("TimerOrderImportLastExec", new DateTime(0));
                    DateTime now = System.DateTime.Now;
                    #endregion


                    // Example: with a last run at 10:00 and the default interval, a tick at 10:07
                    // skips the shop and a tick at 10:12 runs it.
                    if (now >= dtLastTimerOrderImport.AddMinutes(lTimerOrderImport))
                    {
                        // The timestamp is stored and saved before importing, so a failing or slow
                        // import is not retried before the next interval has passed.
                        osc.oMember.set_Prop("TimerOrderImportLastExec", now);
                        osc.bSave(oClientInfo);

                        // The look-back window defaults to 300 minutes and is negated so
                        // AddMinutes moves into the past: a run at 10:12 asks for orders since
                        // 05:12. DateTime.ToString formats the date in the current culture.
                        int lMinutesBack = osc.oMember.get_lProp("AutomaticOrderImportMinutesBack", 0);
                        if (lMinutesBack == 0)
                        {
                            lMinutesBack = 300;
                        }
                        lMinutesBack *= -1;

                        ImportCustomShopOrdersAuto(oClientInfo, osc, now.AddMinutes(lMinutesBack).ToString());
                    }

                    oFrs2.MoveNext();
                }
            }
            catch (Exception e)
            {
                string sError = "Fehler im Event für den automatischen Bestellimport.";
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, sError, e, oFrs2[0].lValue);
            }
        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
        {

        }

        /// <summary>
        /// Connects to the shop, fetches the orders since sFromDate, imports each one, optionally
        /// creates sales orders, then disconnects. Returns false only when connecting or fetching
        /// the list fails, and true otherwise, including after a logged exception.
        /// </summary>
        bool ImportCustomShopOrdersAuto(ClientInfo oClientInfo, ShopConnectorConfig osc, string sFromDate)
        {
            // ShopID is read from the loaded configuration, not from the timer's recordset.
            int lShopID = osc.oMember.get_lProp("ShopID", 0);
            try { 

                IShopConnector ishopcon = ShopConnectorGeneral.goGetShopConnectorObject(oClientInfo, osc);

                // Any reply other than "OK" is treated as an error text and written to the log.
                string sReturn = ishopcon.gsConnect(oClientInfo, lShopID);
                if (sReturn != "OK")
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, sReturn, null, lShopID);
                    return false;
                }


                string sOrderList = string.Empty;


                // Concatenating the bool yields "False", so the parameter string looks like
                // "ShopID;FromDate;False".
                string sParams = lShopID + ";" + sFromDate + ";" + false;
                if (!ishopcon.gbGetOrderList(oClientInfo, sParams, ref sOrderList))
                    return false;

                // An empty list means there are no new orders.
                if (sOrderList == "")
                    return true;

                char cSep = ';';
                // The list is ';'-separated; empty entries caused by leading, trailing or doubled
                // separators are skipped below.
                string[] arOrderList = sOrderList.Split(cSep);

                // Shop mit Auftragsnummer aufrufen
                foreach (string sOrderDetails in arOrderList)
                {
                    if (sOrderDetails.bIsNullOrEmpty())
                    {
                        continue;
                    }
                    // Each order entry is passed as "ShopID;entry". lSCOrderID is filled by
                    // gbImportOrder through ref, and a failed import just moves on to the next
                    // order.
                    sParams = lShopID + ";" + sOrderDetails;
                    int lSCOrderID = 0;
                    if (!ishopcon.gbImportOrder(oClientInfo, sParams, ref lSCOrderID))
                    {
                        continue;
                    }

                    #region Create Sales Order
                    // A sales order is created only when the import returned an ID and
                    // SalesOrderImportConfig is 0.
                    if (lSCOrderID > 0 && osc.oMember.get_lProp("SalesOrderImportConfig", 0) == 0 /*Automatische Bestellerstellung*/)
                    {
                        ShopConnectorOrder oOrder = new ShopConnectorOrder();

                        if (oOrder.bLoad(oClientInfo, lSCOrderID))
                        {
                            // Orders whose OrderState has already reached completed are not turned
                            // into sales orders again.
                            if (oOrder.oMember.get_lProp("OrderState",0)<DataTypeFunctions.glCInt(wfEnumOrderState.wfOrderStateCompleted))
                            {
                                ishopcon.gbCreateSalesOrder(oClientInfo, lSCOrderID);
                            }
                        }
                    }
                    #endregion
                }

                ishopcon.gbDisconnect(oClientInfo);
            }
            catch (Exception e)
            {
                string sError = "Fehler beim automatischen Import der Bestelldaten.";
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, sError, e, lShopID);
            }
            return true;
        }
    }
    #endregion

    #region TimerStockExport
    /// <summary>
    /// Pushes queued stock changes to every shop whose configuration has ExportProductStocks set.
    /// </summary>
    public class TimerStockExport : ISysEvents
    {

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bCancel, ref string sMsg)
        {
            // All shops are read; the ExportProductStocks check is made per shop after its
            // configuration is loaded.
            FastRecordset oFrs2 = DataMethods.gfrsGetFastRecordset(oClientInfo, "ShopID", "tdSCShops", "", "", "");
            try
            {
                while (!oFrs2.EOF)
                {
                    ShopConnectorConfig osc = new ShopConnectorConfig();
                    osc.bLoad(oClientInfo, oFrs2[0].lValue);

                    if (osc.oMember.get_lProp("ExportProductStocks", 0) != 0)
                    {
                        // An ExportProductStocksTimer of 0 makes the shop due on every tick.
                        int lTimerExportStocks = osc.oMember.get_lProp("ExportProductStocksTimer", 0);
                        DateTime dtLastTimerExportProductsStocks = osc.oMember.get_dtProp("ExportProductStocksLastExec", new DateTime(0));
                        DateTime now = System.DateTime.Now;

                        if (now >= dtLastTimerExportProductsStocks.AddMinutes(lTimerExportStocks))
                        {
                            ShopConnectorGeneral.CreateLogEntry(oClientInfo, "TimerStockExport Run", null, oFrs2[0].lValue, wfEnumEventLogEntryTypes.wfEventLogEntryTypeDebug);
                            // The previous run time is passed as sFromDate. Unlike the order
                            // import, the new timestamp is saved only after the export returns.
                            ExportCustomShopStockAuto(oClientInfo, osc, dtLastTimerExportProductsStocks.ToString());
                            osc.oMember.set_Prop("ExportProductStocksLastExec", now);
                            osc.bSave(oClientInfo);
                        }
                    }

                    oFrs2.MoveNext();
                }
            }
            catch (Exception e)
            {
                string sError = "Fehler im Event für den automatischen Bestellimport.";
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, sError, e, oFrs2[0].lValue);
            }
        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
        {

        }



        /// <summary>
        /// Connects, then lets before-event subscribers of "ShopConnector"/"UpdateProductStockAuto"
        /// adjust or cancel the export through a shared DynamicObject. It then sends one stock
        /// update per distinct ProductID/VariantID queued in tdSCStocks for the shop and deletes
        /// the queue rows that were sent. Returns false only when connecting fails.
        /// </summary>
        private bool ExportCustomShopStockAuto(ClientInfo oClientInfo, ShopConnectorConfig osc, string sFromDate)
        {
            int lShopID = osc.oMember.get_lProp("ShopID", 0);
            // When set, products missing from tdWebshopProducts are dropped from the queue instead
            // of being sent.
            bool bAutoUpdateWebshopProductsOnly = osc.oMember.get_bProp("AutoUpdateWebshopProductsOnly", false);
           
            bool bExportOK = true;
            try
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Start Bestandesexport - Shop: " + lShopID, null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeDebug);

                IShopConnector ishopcon = ShopConnectorGeneral.goGetShopConnectorObject(oClientInfo, osc);

                string sReturn = ishopcon.gsConnect(oClientInfo, lShopID);
                if (sReturn != "OK")
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, sReturn, null, lShopID);
                    return false;
                }

                #region StockEvents
                // The same object carries the shop's stock settings into the event and is reused
                // as the argument of every mbUpdateStock call, with ProductID and VariantID
                // overwritten for each row.
                DynamicObject oStockEvent = new DynamicObject();
                oStockEvent.set_Prop("ShopID", osc.oMember.get_sProp("ShopID", ""));
                oStockEvent.set_Prop("ProductStockWarehouseID", osc.oMember.get_sProp("ProductStockWarehouseID", ""));
                oStockEvent.set_Prop("ProductStockCalc", osc.oMember.get_lProp("ProductStockCalc", 0));
                oStockEvent.set_Prop("NegativeProductStockConfig", osc.oMember.get_lProp("NegativeProductStockConfig", 0));
                oStockEvent.set_Prop("NegativeProductStockAttribute", osc.oMember.get_sProp("NegativeProductStockAttribute", ""));
                oStockEvent.set_Prop("NullProductStockConfig", osc.oMember.get_lProp("NullProductStockConfig", 0));
                oStockEvent.set_Prop("NullProductStockAttribute", osc.oMember.get_sProp("NullProductStockAttribute", ""));
                
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "ShopConnector", "UpdateProductStockAuto", "", oStockEvent);
                
                bool bCancel = false;
                // A subscriber cancels by setting Cancel on the object; the connection is still
                // closed afterwards.
                bCancel = oStockEvent.get_bProp("Cancel", false);

                #endregion StockEvents

                if (!bCancel)
                {

                    // DISTINCT collapses several queued rows for the same product and variant into
                    // a single update.
                    Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, "DISTINCT ProductID,VariantID", "tdSCStocks", "ShopID=" + lShopID, "", "");

                    while (!oRs.EOF)
                    {
                        #region bestandsupdate
                        bool bUpdateOK = false;

                        oStockEvent.set_Prop("ProductID", oRs["ProductID"].lValue);
                        oStockEvent.set_Prop("VariantID", oRs["VariantID"].lValue);


                        if (bAutoUpdateWebshopProductsOnly)
                        {
                            // A product that is not in tdWebshopProducts has its queued rows
                            // deleted and is not sent.
                            if (!DataMethods.gbDBExists(oClientInfo, "ProductID", "tdWebshopProducts", "ProductID=" + oRs["ProductID"].lValue))
                            {   //ProduktID nicht Webshopfähig :: Produkt im Shopconnector löschen
                                bExportOK = false;

                                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "ExportStockAuto - Produkt nicht Webshopfähig: ProductID: " + oRs["ProductID"].lValue + " VariantID: " + oRs["VariantID"].lValue, null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeDebug);

                                string where = "ProductID=" + oRs["ProductID"].lValue;
                                // A VariantID below 0 leaves the variant filter off, so the delete
                                // covers all variants of the product.
                                if (oRs["VariantID"].lValue >= 0)
                                {
                                    where += " and VariantID=" + oRs["VariantID"].lValue;
                                }

                                DataMethods2.glDBDelete(oClientInfo, "tdSCStocks", where);
                            }
                        }

                        // bExportOK is reset in the else branch, so skipping a non-webshop product
                        // applies only to the current row.
                        if (bExportOK)
                        {
                            bUpdateOK = ishopcon.mbUpdateStock(oClientInfo, oStockEvent);

                            // Only after a successful upload are the product/variant rows removed
                            // from tdSCStocks and tdSCStockTransactions. After a failed upload
                            // they stay queued, so the next run reads and sends them again.
                            if (bUpdateOK)
                            {
                                string sWhere = "ProductID=" + oRs["ProductID"].lValue;
                                if (oRs["VariantID"].lValue >= 0)
                                {
                                    sWhere += " and VariantID=" + oRs["VariantID"].lValue;
                                }

                                DataMethods2.glDBDelete(oClientInfo, "tdSCStocks", sWhere);
                                DataMethods2.glDBDelete(oClientInfo, "tdSCStockTransactions", sWhere);

                            }
                            else//uploadfehler
                            {
                            }
                        }
                        else
                        {
                            bExportOK = true;
                            bUpdateOK = true;
                        }

                        #endregion bestandsupload
                        oRs.MoveNext();
                    }

                }

                ishopcon.gbDisconnect(oClientInfo);
            
            }
            catch (Exception e)
            {
                string sError = "Fehler beim automatischen Export der Lagerbestände.";
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, sError, e, lShopID);
            }
            return true;
        }

    }
    #endregion

    #region "TimerProductProfile"
    /// <summary>
    /// Starts scheduled product export profiles. The timer parameters arrive as a string that is
    /// loaded into a DynamicObject, and its DBName is passed on.
    /// </summary>
    public class TimerProductProfile : ISysEvents
    {

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bCancel, ref string sMsg)
        {
            DynamicObject oEventParams = new DynamicObject();
            oEventParams.gbNew(sParams);

            // A missing DBName becomes an empty string, which does not match the "_TEST" check.
            string sDBName = oEventParams.get_sProp("DBName", "");

            mInitProductExport(oClientInfo, bCancel, sDBName, sMsg);
        }

        /// <summary>
        /// A profile with a start time but no end time counts as running; the first one found is
        /// returned, or 0 when none is running.
        /// </summary>
        public int mlGetSchemeInProgress(ClientInfo oClientInfo)
        {
            return DataMethods.glGetDBValue(oClientInfo, "TOP 1 ProductProfileID", "tdSCProductProfiles", "LastStartTime IS NOT NULL AND LastEndTime IS NULL", 0);
        }

        /// <summary>
        /// Candidate profiles are those never started or ended; those with no start time and an end
        /// at least one day old (GETDATE()-1); and those with both times set. They are checked
        /// least recently ticked first, and the first with a due schedule is returned, else 0.
        /// </summary>
        public int mlGetNextWaitingScheme(ClientInfo oClientInfo)
        {
            Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, "es.ProductProfileID,es.LastStartTime,es.LastEndTime,es.LastTimerTick",
                "tdSCProductProfiles es ",
            "(es.LastStartTime IS NULL AND es.LastEndTime IS NULL) "
            + "OR (es.LastStartTime IS NULL AND es.LastEndTime IS NOT NULL AND es.LastEndTime<=GETDATE()-1 ) "
            + "OR (es.LastStartTime IS NOT NULL AND es.LastEndTime IS NOT NULL)", "", "es.LastTimerTick ASC");


            while (!oRs.EOF)
            {
                int lProductProfileID = oRs["ProductProfileID"].lValue;
                // A schedule is due when the profile is not Inactive (-1), the time of day is past
                // StartTimeHour:00:00, and DATEPART(weekday) equals StartTimeDays or StartTimeDays
                // is 8. It also needs no last end, or one before today's start hour. Example: with
                // StartTimeHour 6, a tick at 07:30 is due if LastEndTime is yesterday 22:00, and
                // not due if it is today 06:20.
                Recordset oRsProd = DataMethods.grsGetDBRecordset(oClientInfo, "TOP 1 ScheduleID,StartTimeHour,StartTimeDays",
                    "tdSCProfileSchedules ps "
                    + "INNER JOIN tdSCProductProfiles pp ON ps.ProductProfileID=pp.ProductProfileID",
                    "ps.ProductProfileID=" + lProductProfileID.ToString() + " "
                    + "AND ISNULL(pp.Inactive,0)<>-1 "
                    + "AND CONVERT(time,GETDATE())>CONVERT(time, CONVERT(nvarchar(10),StartTimeHour) + ':00:00', 108) "
                    + "AND (DATEPART(weekday,GETDATE())=StartTimeDays OR StartTimeDays IN (8)) "
                    + "AND (LastEndTime<CONVERT(datetime, CONVERT(nvarchar(10),GETDATE(),112) + ' ' + CONVERT(nvarchar(10),StartTimeHour) + ':00:00', 108)  "
                    + "  OR LastEndTime IS NULL) "
                    + ""
                    , "", "CONVERT(time, CONVERT(nvarchar(10),StartTimeHour) + ':00:00', 108) DESC");

                
                if (!oRsProd.EOF)
                {
                    return lProductProfileID;
                }
                oRs.MoveNext();
            }

            return 0;
        }

        /// <summary>
        /// Databases whose name contains "_TEST" in any case are skipped. Otherwise each tick
        /// either ends a running profile or starts the next due one, never both.
        /// </summary>
        public void mInitProductExport(ClientInfo oClientInfo, bool bCancel, string sDBName, string sMsg)
        {
            DateTime now = System.DateTime.Now;

            if (sDBName.ToUpper().Contains("_TEST"))
            { //DBName Check
                return;
            }
            try
            {
                Recordset oRsProd = DataMethods.grsGetDBRecordset(oClientInfo, "ShopID", "tdSCProductProfiles", "", "", "");
                // With no profiles at all there is nothing to schedule.
                if (oRsProd.RecordCount == 0)
                {
                    return;
                }

                int lNextSchemeStart = 0;

                int lProductProfileID = mlGetSchemeInProgress(oClientInfo);
                if (lProductProfileID != 0)
                {
                    ShopConnectorGeneral.CreateLogEntry(oClientInfo, "TimerProductProfile - Profil aktiv:" + lProductProfileID, null, 0, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);

                    //Prüfen ab schmeme couldn´t end, still ongoing
                    string sWhere = "ProductProfileID=" + lProductProfileID + " AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                    // The newest log entry the current user wrote for the running profile shows
                    // when it last made progress.
                    DateTime dtLogInsertDate = DataMethods.gdtGetDBValue(oClientInfo, "MAX(InsertDate)", "tdSCProductProfileLog", sWhere);

                    // Unless the general property SCProductProfilesSetInactive is nonzero, a
                    // profile silent for over 40 minutes is set Inactive, which excludes it in
                    // mlGetNextWaitingScheme. Example: a last log at 10:00 and a tick at 10:45
                    // deactivate it.
                    if (GeneralProperties.glGetGeneralProperty(oClientInfo, "SCProductProfilesSetInactive", 0) == 0)
                    {
                        if (DateTime.Now > dtLogInsertDate.AddMinutes(40))
                        {
                            DataMethods2.glDBUpdate(oClientInfo, "tdSCProductProfiles", "Inactive=-1", "ProductProfileID=" + lProductProfileID);
                        }
                    }

                    // LastEndTime is set either way, so the profile no longer counts as running
                    // and the next tick can look for a waiting profile.
                    DataMethods2.glDBUpdate(oClientInfo, "tdSCProductProfiles", "LastEndTime=" + DataTools.gsDateTime2Sql(DateTime.Now), "ProductProfileID=" + lProductProfileID);
                }
                else
                {
                    lNextSchemeStart = mlGetNextWaitingScheme(oClientInfo);
                    if (lNextSchemeStart > 0)
                    {
                        ShopConnectorGeneral.CreateLogEntry(oClientInfo, "TimerProductProfile - Profil " + lNextSchemeStart + " wird gestartet.", null, 0, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
                        
                        string sErrorMsg = "";
                        // The profile runs synchronously within this tick; the error text it
                        // returns is not used here.
                        bStartProfile(oClientInfo, lNextSchemeStart, ref sErrorMsg);

                       
                    }
                }



            }
            catch (Exception e)
            {
                string sError = "Fehler bei der Ausführung des Produktexportprofiles";
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, sError, e, 0);
            }
        }


        /// <summary>
        /// Runs one export profile through ShopConnectorProductExport in a fixed order: open server
        /// process, get item list, open batch, process each item, close batch, close server
        /// process. Any failing step closes the server process and returns false with a message. If
        /// that close also fails, the message names the close failure instead.
        /// </summary>
        public bool bStartProfile(ClientInfo oClientInfo, int lProductProfileID, ref string sErrorMsg)
        {
            ShopConnectorProductProfile oProfile = new ShopConnectorProductProfile();
            oProfile.bLoad(oClientInfo, lProductProfileID);
            // The profile's filters are passed as a DlgParams XML string; bool.ToString writes
            // "True"/"False", and unset numeric filters are written as 0.
            string dlgParams = "<DlgParams>"
                            + "<txtProductProfileID>" + lProductProfileID.ToString() + "</txtProductProfileID>"
                            + "<txtFilterProductID>" + oProfile.oMember.get_lProp("FilterProductID", 0) + "</txtFilterProductID>"
                            + "<txtFilterProductCatalogID>" + oProfile.oMember.get_lProp("FilterProductCatalogID", 0) + "</txtFilterProductCatalogID>"
                            + "<txtFilterProductGroup>" + oProfile.oMember.get_lProp("FilterProductGroup", 0) + "</txtFilterProductGroup>"
                            + "<txtFilterManufacturerID>" + oProfile.oMember.get_lProp("FilterManufacturerID", 0) + "</txtFilterManufacturerID>"
                            + "<chkExportSubCatalogProducts>" + oProfile.oMember.get_bProp("ExportSubCatalogProducts", false) + "</chkExportSubCatalogProducts>"
                            + "<chkExportSubProductGroups>" + oProfile.oMember.get_bProp("ExportSubProductGroups", false) + "</chkExportSubProductGroups>"
                            + "<chkExportOnlyChangedProducts>" + oProfile.oMember.get_bProp("ExportOnlyChangedProducts", false) + "</chkExportOnlyChangedProducts>"
                            + "</DlgParams>";



            ShopConnectorProductExport oExport = new ShopConnectorProductExport();
            if (!oExport.bOpenServerProcess(oClientInfo, dlgParams))
            {

                sErrorMsg = "ServerProcess konnte nicht geöffnet werden.";
                return false;
            }

            string sList = "";
            if (!oExport.bGetItemList(oClientInfo, dlgParams, ref sList))
            {
                if (!oExport.bCloseServerProcess(oClientInfo, dlgParams, true))
                {
                    sErrorMsg = "ServerProcess konnte nicht geschlossen werden.";
                    return false;
                }
                sErrorMsg = "ServerProcess: ItemList konnte nicht ermittelt werden.";
                return false;
            }

            // The same oEventParams object is passed to OpenBatch, every ProcessItem and
            // CloseBatch.
            DynamicObject oEventParams = new DynamicObject();
            if (!oExport.bOpenBatch(oClientInfo, dlgParams, oEventParams))
            {
                if (!oExport.bCloseServerProcess(oClientInfo, dlgParams, true))
                {
                    sErrorMsg = "ServerProcess konnte nicht geschlossen werden.";
                    return false;
                }
                sErrorMsg = "ServerProcess: OpenBatch konnte nicht ausgeführt werden.";
                return false;
            }

            // The item list is ';'-separated; empty entries are skipped, and the first item that
            // fails stops the rest of the batch.
            string[] saItemList = StringFunctions.Split(sList, ";");
            foreach (string sProd in saItemList)
            {
                if (string.IsNullOrEmpty(sProd))
                {
                    continue;
                }
                if (!oExport.bProcessItem(oClientInfo, dlgParams, oEventParams, sProd))
                {
                    if (!oExport.bCloseServerProcess(oClientInfo, dlgParams, true))
                    {
                        sErrorMsg = "ServerProcess konnte nicht geschlossen werden.";
                        return false;
                    }
                    sErrorMsg = "ServerProcess: bProcessItem konnte nicht ausgeführt werden.";
                    return false;
                }
            }

            if (!oExport.bCloseBatch(oClientInfo, dlgParams, oEventParams))
            {
                if (!oExport.bCloseServerProcess(oClientInfo, dlgParams, true))
                {
                    sErrorMsg = "ServerProcess konnte nicht geschlossen werden.";
                    return false;
                }
                sErrorMsg = "ServerProcess: CloseBatch konnte nicht ausgeführt werden.";
                return false;
            }

            if (!oExport.bCloseServerProcess(oClientInfo, dlgParams, true))
            {
                sErrorMsg = "ServerProcess konnte nicht geschlossen werden.";
                return false;
            }

            return true;
        }


        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
        {
        }
    }
    #endregion

    #region TimerPurge
    /// <summary>
    /// Purges shop connector log entries about once a day per shop.
    /// </summary>
    public class TimerPurge : ISysEvents
    {

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bCancel, ref string sMsg)
        {
            // Selects shops never purged or last purged more than one day ago, measured by
            // database time.
            FastRecordset oFrs2 = DataMethods.gfrsGetFastRecordset(oClientInfo, "ShopID", "tdSCShops", "(TimerPurgeLastExec is null) or (TimerPurgeLastExec<DATEADD(day, -1, GETDATE()))", "", "");
            try
            {
                while (!oFrs2.EOF)
                {
                    ShopConnectorConfig osc = new ShopConnectorConfig();
                    osc.bLoad(oClientInfo, oFrs2[0].lValue);

                    // Each shop's log entries are purged with the argument 90, then
                    // TimerPurgeLastExec is set to the database's getdate(), which keeps the shop
                    // out of the selection for the next day.
                    int lSCShopID = oFrs2[0].lValue;

                    //Get Rid of Log Entries
                    ShopConnectorLogging.bPurgeLogEntries(oClientInfo, oFrs2[0].lValue, 90);

                    //Updte Timestamp for LogPurge process
                    DataMethods2.glDBUpdate(oClientInfo, "tdSCShops", "TimerPurgeLastExec= getdate()", "ShopID=" + lSCShopID);

                    oFrs2.MoveNext();
                }
            }
            catch (Exception e)
            {
                string sError = "Fehler im Event für den automatischen Bestellimport.";
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, sError, e, oFrs2[0].lValue);
            }
        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
            
        }
        
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg){}

    }
    #endregion
}
