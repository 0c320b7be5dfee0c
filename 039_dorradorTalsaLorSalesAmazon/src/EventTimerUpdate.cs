/*
 * Runs the periodic Amazon synchronisation jobs when the host raises the event handled in
 * OnBefore: stock, price and fulfillment feeds, then order import and order upload, in that order.
 * Each job is switched on by a nonzero Amazon property. For the feed and import jobs that same
 * value is also the interval in minutes. Each job takes an exclusive system lock under its own
 * name, so an overlapping run returns at once instead of doing the same work twice, and releases
 * it on every return path; the catch blocks in OnBefore release the same lock if a job throws. The
 * jobs walk the rows of tdAmazonMarketplaces and compare the newest call time in
 * tdAmazonMWSProtocol against the interval to decide whether a marketplace is due. All jobs except
 * the import end by trimming tdAmazonMessageLog to its newest ids.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Permissions;
using dorrador.Sys.Tools;
using static dorrador.Sys.Data.PublicEnums;
using static dorrador.Sys.Main.PublicEnums;
using static dorrador.Sys.Tools.DataTypeFunctions;

namespace dorrador.TalsaLor.Sales.Amazon
{
    /// <summary>
    /// Implements ISysEvents2, but only OnBefore does work; OnAfter and OnInfo have empty bodies,
    /// so nothing happens after the event or on info calls.
    /// </summary>
    public class EventTimerUpdate : ISysEvents2
    {
        /// <summary>
        /// Diese Klasse soll regelmässig ausgeführt werden.
        /// </summary>
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
        }

        /// <summary>
        /// Diese Klasse soll regelmässig ausgeführt werden.
        /// </summary>
        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            // Without the WWS1024 edition none of the jobs run; bCancel is set to false so the
            // host event itself is not cancelled.
            if (!Editions.gbCheckDBEditions(oClientInfo, "WWS1024"))
            {
                bCancel = false;
                return;
            }

            #region Lagerbestandsupdate

            // A zero property disables the stock job entirely; the same value is read again inside
            // the job as its interval. Each job sits in its own try block, so an exception in one
            // job still lets the later jobs run in this pass.
            if (Tools.glGetAmazonProperty(oClientInfo, "AMWS_TimeUpdateStock") != 0)
            {
                try
                {
                    this.mUpdateStockInformations(oClientInfo);
                }
                catch (Exception ex)
                {
                    // The job may have thrown while holding its lock, so the lock is released here
                    // before logging, letting the next timer run acquire it again.
                    SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimerUpdateStock", "0");
                    Tools.gWriteLog(oClientInfo, "Fehler in AMWS Lagerbestandsupdate: " + ex.Message, "", "");
                    // Besides the log entry, an admin task carries the exception message so the
                    // failure is visible outside the log.
                    Tools.gSendAdminTask(oClientInfo, "Fehler in AMWS Lagerbestandsupdate", "Fehlermeldung: " + ex.Message);
                }
            }

            #endregion

            #region Preisupdate

            // Same pattern for prices: a nonzero property enables the job and doubles as its
            // interval.
            if (Tools.glGetAmazonProperty(oClientInfo, "AMWS_TimeUpdatePrice") != 0)
            {
                try
                {
                    this.mUpdatePriceInformations(oClientInfo);
                }
                catch (Exception ex)
                {
                    // Releases the lock key that mUpdatePriceInformations takes, in case it threw
                    // while holding it.
                    SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimerUpdatePrice", "0");
                    Tools.gWriteLog(oClientInfo, "Fehler in AMWS Preisinformationenupdate: " + ex.Message, "", "");
                    Tools.gSendAdminTask(oClientInfo, "Fehler in AMWS Preisinformationenupdate", "Fehlermeldung: " + ex.Message);
                }
            }

            #endregion

            #region Fulfillmentupdate

            // The fulfillment job has only the FeedsAPI phase; see mUpdateFulfillmentInformation.
            if (Tools.glGetAmazonProperty(oClientInfo, "AMWS_TimeUpdateFulfillment") != 0)
            {
                try
                {
                    this.mUpdateFulfillmentInformation(oClientInfo);
                }
                catch (Exception ex)
                {
                    // Releases the lock key that mUpdateFulfillmentInformation takes.
                    SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimerUpdateFulfillment", "0");
                    Tools.gWriteLog(oClientInfo, "Fehler in AMWS Versandübertragung: " + ex.Message, "", "");
                    Tools.gSendAdminTask(oClientInfo, "Fehler in AMWS Versandübertragung", "Fehlermeldung: " + ex.Message);
                }
            }

            #endregion

            #region Autom. Belegimport

            // The import job uses the property name AMWS_TimeImportOrders itself as its lock key,
            // so the release in the catch uses that name too.
            if (Tools.glGetAmazonProperty(oClientInfo, "AMWS_TimeImportOrders") != 0)
            {
                try
                {
                    this.mImportOrders(oClientInfo);
                }
                catch (Exception ex)
                {
                    SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimeImportOrders", "0");
                    Tools.gWriteLog(oClientInfo, "Fehler in AMWS Belegimport: " + ex.Message, "", "");
                    Tools.gSendAdminTask(oClientInfo, "Fehler in AMWS Belegimport", "Fehlermeldung: " + ex.Message);
                }
            }

            #endregion

            #region Belegupload

            // Unlike the other jobs, AMWS_UploadOrders is only an on/off switch here;
            // mUploadOrders never reads it as an interval.
            if (Tools.glGetAmazonProperty(oClientInfo, "AMWS_UploadOrders") != 0)
            {
                try
                {
                    this.mUploadOrders(oClientInfo);
                }
                catch (Exception ex)
                {
                    // Releases the lock key mUploadOrders takes, so a failed upload does not leave
                    // it held.
                    SysLocks.gReleaseSysLock(oClientInfo, "AMWS_UploadOrders", "0");
                    Tools.gWriteLog(oClientInfo, "Fehler in AMWS Belegupload: " + ex.Message, "", "");
                    Tools.gSendAdminTask(oClientInfo, "Fehler in AMWS Belegupload", "Fehlermeldung: " + ex.Message);
                }
            }

            #endregion
        }

        /// <summary>
        /// Diese Klasse soll regelmässig ausgeführt werden.
        /// </summary>
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
        }

        #region Private Methoden

        /// <summary>
        /// Preise an Amazon übertragen/aktualisieren
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <remarks></remarks>
        private void mUpdatePriceInformations(ClientInfo oClientInfo)
        {
            // sError receives the lock message but is not used; a failed lock attempt simply ends
            // the method.
            string sError = "";
            // Exclusive lock on AMWS_TimerUpdatePrice with sub-key "0"; if it cannot be set,
            // another run is busy and this pass returns silently.
            if (!SysLocks.gbSetSysLock(oClientInfo, wfEnumSysLockTypes.wfSysLockTypeExclusive, "AMWS_TimerUpdatePrice", "0", ref sError))
            {
                return;
            }

            int lTimerInterval;
            DateTime dtLastUpdate, dtLastSend;
            // Created before the loops only so FEEDTYPE can be read for the phase 2 throttle and
            // protocol lookups; phase 2 builds a fresh instance for each marketplace.
            ProductPriceData oCD = new ProductPriceData();
            // The same interval drives both phases, but phase 1 adds a two-minute margin and phase
            // 2 does not.
            lTimerInterval = Tools.glGetAmazonProperty(oClientInfo, "AMWS_TimeUpdatePrice"); //z.B. 10Min
            // Marketplaces with a non-empty NetConnAccountID take the FeedsAPI path in phase 1;
            // the others are handled in phase 2.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "MarketplaceID", "tdAmazonMarketplaces", "NetConnAccountID<>'' AND NetConnAccountID is not null", "", "", wfEnumDataSources.wfDataSourceClient);

            #region 1. Angebotsfeed erstellen und an  Amazon senden

            //Abschnittsfeed für jeden Amazon Marktplatz erstellen und an Amazon senden
            //Es ist ein Abschnittsfeed für jeden Marktplatz auf dem wir im Auftritt sind
            while (!rs.EOF)
            {
                int lMarketPlace = rs.Item("MarketplaceID").lValue;
                // Newest FeedsAPI pricing call for this marketplace; new DateTime(0) is the
                // fallback when no protocol row exists.
                dtLastUpdate = DataMethods.gdtGetDBValuePQ(oClientInfo, "CallTime", "tdAmazonMWSProtocol", "WebServiceType='FeedsAPI' AND FeedType='POST_PRODUCT_PRICING_DATA' AND MarketplaceID=@MarketplaceID ORDER BY CallTime DESC", new QueryParams("MarketplaceID", lMarketPlace), new DateTime(0), wfEnumDataSources.wfDataSourceClient);

                // Due when no earlier call is recorded or when interval plus two minutes have
                // passed. With interval 10 and a last call at 12:00, 12:10 < now-2 is false at
                // 12:11 and true at 12:13, so feeds repeat about every 12 minutes at the earliest.
                if (dtLastUpdate == DataTypeFunctions.dtNull || dtLastUpdate.AddMinutes(lTimerInterval) < DateTime.Now.AddMinutes(-2)) //2Minuten
                {
                    FeedHelper oHelper = new ProductPriceDataSP();
                    // A failed init is logged against the marketplace and the loop moves on;
                    // MoveNext before continue is required, or the loop would revisit the same row
                    // forever.
                    if (!oHelper.gbInit(oClientInfo, lMarketPlace, false))
                    {
                        Tools.gWriteLog(oClientInfo, "Preisinformationsupdate. Feed konnte nicht geladen werden: " + oClientInfo.oErrors.sErrText(), "AmazonMarketplaces", rs.Item("MarketplaceID").sValue);
                        rs.MoveNext();
                        continue;
                    }

                    // Checked after init but before sending. When the FeedsAPI throttle is closed,
                    // the whole method ends, and the remaining marketplaces, phase 2 and the log
                    // trim wait for the next timer run.
                    if (!Tools.gbNextCallPossible(oClientInfo, "FeedsAPI"))
                    {
                        SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimerUpdatePrice", "0");
                        Tools.gWriteLog(oClientInfo, "Feed konnte nicht gestartet werden, es ist nur 1 Feed alle 2 Minuten erlaubt", "AmazonMarketplaces", rs.Item("MarketplaceID").sValue);
                        return; //Abschnittsupdate muss beendet werden
                    }

                    // A failed feed affects only this marketplace; the loop continues with the
                    // next row.
                    if (!oHelper.gbProcessFeed(oClientInfo))
                    {
                        Tools.gWriteLog(oClientInfo, "Preisinformationsupdate konnte nicht durchgeführt werden: " + oClientInfo.oErrors.sErrText(), "", "");
                        rs.MoveNext();
                        continue;
                    }
                }

                rs.MoveNext();
            }

            #endregion

            #region 2. Angebotsfeed zeitlich gestaffelt an Amazon senden

            // Phase 2 is throttled per SubmitFeed call and feed type; a closed throttle ends the
            // method before any marketplace without a NetConnAccountID is processed and skips the
            // log trim.
            if (!Tools.gbNextCallPossible(oClientInfo, "SubmitFeed", oCD.FEEDTYPE))
            {
                SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimerUpdatePrice", "0");
                return; //Abschnittsupdate muss beendet werden, da kein weiterer Anruf derzeit möglich ist. (Sperrzeit)
            }

            // Newest SubmitFeed call of this feed type across all marketplaces, so phase 2 handles
            // all of its marketplaces together or none of them. The feed type is passed through
            // gsStr2Sql because it is concatenated into the filter text.
            dtLastSend = DataMethods.gdtGetDBValue(oClientInfo, "CallTime", "tdAmazonMWSProtocol", "WebServiceType='SubmitFeed' AND ISNULL(FeedType,'')=" + DataTools.gsStr2Sql(oCD.FEEDTYPE) + " ORDER BY CallTime DESC", new DateTime(0), wfEnumDataSources.wfDataSourceClient);

            // There is no two-minute margin here: with interval 10 and a last send at 12:00, the
            // batch runs at any pass after 12:10.
            if (dtLastSend == DataTypeFunctions.dtNull || dtLastSend.AddMinutes(lTimerInterval) < DateTime.Now)
            {
                // Same table with the complementary filter: marketplaces whose NetConnAccountID is
                // empty or null.
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "MarketplaceID", "tdAmazonMarketplaces", "NetConnAccountID like '' OR NetConnAccountID is null", "", "", wfEnumDataSources.wfDataSourceClient);

                while (!rs.EOF)
                {
                    oCD = new ProductPriceData();
                    // gbInit binds the instance to the marketplace id; if it fails, no request is
                    // generated for that marketplace.
                    if (!oCD.gbInit(oClientInfo, rs.Item("MarketplaceID").lValue, false))
                    {
                        Tools.gWriteLog(oClientInfo, "Preisinformationsupdate. Marktplatz konnte nicht geladen werden: " + oClientInfo.oErrors.sErrText(), "AmazonMarketplaces", rs.Item("MarketplaceID").sValue);
                        rs.MoveNext();
                        continue;
                    }

                    // A failed request is logged with the current error text and the next
                    // marketplace is tried.
                    if (!oCD.gbGenerateRequest(oClientInfo, false))
                    {
                        Tools.gWriteLog(oClientInfo, "Preisinformationsupdate konnte nicht durchgeführt werden: " + oClientInfo.oErrors.sErrText(), "", "");
                        rs.MoveNext();
                        continue;
                    }

                    rs.MoveNext();
                }
            }

            #endregion

            #region del alte Logeinträge ab 10000 Einträgen

            // MAX(LogID) falls back to 0 on an empty table, which makes the delete filter
            // LogID<-10000.
            int lMaxLogID = DataMethods.glGetDBValue(oClientInfo, "MAX(LogID)", "tdAmazonMessageLog", "", 0, wfEnumDataSources.wfDataSourceClient);
            // Keeps the ids within 10000 of the newest one: with a maximum of 25000, every row
            // with LogID below 15000 is deleted.
            DataMethods2.glDBDelete(oClientInfo, "tdAmazonMessageLog", "LogID<" + (lMaxLogID - 10000).ToString());

            #endregion
            
            // Normal exit; the early returns above release the same lock themselves.
            SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimerUpdatePrice", "0");
        }

        /// <summary>
        /// Lagerbestände an Amazon übertragen/aktualisieren
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <remarks></remarks>
        private void mUpdateStockInformations(ClientInfo oClientInfo)
        {
            // Same two-phase shape as mUpdatePriceInformations, using the inventory classes and
            // the POST_INVENTORY_AVAILABILITY_DATA feed type.
            int lTimerInterval;
            string sError = "";
            DateTime dtLastUpdate, dtLastSend;
            // Used before the loops only for its FEEDTYPE; phase 2 builds fresh instances.
            ProductInventoryData oCD = new ProductInventoryData();

            // Exclusive lock on AMWS_TimerUpdateStock; if it cannot be set, this pass returns
            // without doing anything.
            if (!SysLocks.gbSetSysLock(oClientInfo, wfEnumSysLockTypes.wfSysLockTypeExclusive, "AMWS_TimerUpdateStock", "0", ref sError))
            {
                return;
            }

            #region 1. Angebotsfeed erstellen und an  Amazon senden

            lTimerInterval = Tools.glGetAmazonProperty(oClientInfo, "AMWS_TimeUpdateStock");
            // Marketplaces with a NetConnAccountID go through the FeedsAPI helper in phase 1.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "MarketplaceID", "tdAmazonMarketplaces", "NetConnAccountID<>'' AND NetConnAccountID is not null", "", "", wfEnumDataSources.wfDataSourceClient);

            //Abschnittsfeed für jeden Amazon Marktplatz erstellen und an Amazon senden
            //Es ist ein Abschnittsfeed für jeden Marktplatz auf dem wir im Auftritt sind
            while (!rs.EOF)
            {
                int lMarketPlace = rs.Item("MarketplaceID").lValue;
                // Newest FeedsAPI inventory call for this marketplace, filtered with a bound
                // parameter.
                dtLastUpdate = DataMethods.gdtGetDBValuePQ(oClientInfo, "CallTime", "tdAmazonMWSProtocol", "WebServiceType='FeedsAPI' AND FeedType='POST_INVENTORY_AVAILABILITY_DATA' AND MarketplaceID=@MarketplaceID ORDER BY CallTime DESC", new QueryParams("MarketplaceID", lMarketPlace), new DateTime(0), wfEnumDataSources.wfDataSourceClient);

                // Due when no earlier call exists or when interval plus two minutes have passed
                // since it; with interval 15, a call at 08:00 allows the next one after 08:17.
                if (dtLastUpdate == DataTypeFunctions.dtNull || dtLastUpdate.AddMinutes(lTimerInterval) < DateTime.Now.AddMinutes(-2)) //2Minuten
                {
                    FeedHelper oHelper = new ProductInventoryDataSP();
                    if (!oHelper.gbInit(oClientInfo, lMarketPlace, false))
                    {
                        Tools.gWriteLog(oClientInfo, "Lagerbestandsupdate. Feed konnte nicht geladen werden: " + oClientInfo.oErrors.sErrText(), "AmazonMarketplaces", rs.Item("MarketplaceID").sValue);
                        rs.MoveNext();
                        continue;
                    }

                    // A closed FeedsAPI throttle ends the job, so the remaining marketplaces,
                    // phase 2 and the log trim wait for the next run.
                    if (!Tools.gbNextCallPossible(oClientInfo, "FeedsAPI"))
                    {
                        SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimerUpdateStock", "0");
                        Tools.gWriteLog(oClientInfo, "Feed konnte nicht gestartet werden, es ist nur 1 Feed alle 2 Minuten erlaubt", "AmazonMarketplaces", rs.Item("MarketplaceID").sValue);
                        return; //Abschnittsupdate muss beendet werden
                    }

                    if (!oHelper.gbProcessFeed(oClientInfo))
                    {
                        Tools.gWriteLog(oClientInfo, "Lagerbestandsupdate konnte nicht durchgeführt werden: " + oClientInfo.oErrors.sErrText(), "", "");
                        rs.MoveNext();
                        continue;
                    }
                }

                rs.MoveNext();
            }

            #endregion

            #region 2. Inventar/Query-Feed zeitlich gestaffelt an Amazon senden

            // Phase 2 throttle for SubmitFeed with the inventory feed type; when it is closed, the
            // lock is released and the method ends.
            if (!Tools.gbNextCallPossible(oClientInfo, "SubmitFeed", oCD.FEEDTYPE))
            {
                SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimerUpdateStock", "0");
                return; //Abschnittsupdate muss beendet werden, da kein weiterer Anruf derzeit möglich ist. (Sperrzeit)
            }

            // Unlike the price job, phase 2 reads SuccessTime from the newest SubmitFeed row of
            // this feed type; the rows are still ordered by CallTime.
            dtLastSend = DataMethods.gdtGetDBValue(oClientInfo, "SuccessTime", "tdAmazonMWSProtocol", "WebServiceType='SubmitFeed' AND ISNULL(FeedType,'')=" + DataTools.gsStr2Sql(oCD.FEEDTYPE) + " ORDER BY CallTime DESC", new DateTime(0), wfEnumDataSources.wfDataSourceClient);

            // Runs when no time is recorded or when the full interval has passed, with no extra
            // margin.
            if (dtLastSend == DataTypeFunctions.dtNull || dtLastSend.AddMinutes(lTimerInterval) < DateTime.Now)
            {
                // Only marketplaces without a NetConnAccountID take this path.
                rs = DataMethods.grsGetDBRecordset(oClientInfo, "MarketplaceID", "tdAmazonMarketplaces", "NetConnAccountID like '' OR NetConnAccountID is null", "", "", wfEnumDataSources.wfDataSourceClient);

                while (!rs.EOF)
                {
                    oCD = new ProductInventoryData();
                    // A failed init is logged against the marketplace and skipped.
                    if (!oCD.gbInit(oClientInfo, rs.Item("MarketplaceID").lValue, false))
                    {
                        Tools.gWriteLog(oClientInfo, "Lagerbestandsupdate. Marktplatz konnte nicht geladen werden: " + oClientInfo.oErrors.sErrText(), "AmazonMarketplaces", rs.Item("MarketplaceID").sValue);
                        rs.MoveNext();
                        continue;
                    }

                    // A failed request is logged and the loop moves on to the next marketplace.
                    if (!oCD.gbGenerateRequest(oClientInfo, false))
                    {
                        Tools.gWriteLog(oClientInfo, "Lagerbestandsupdate konnte nicht durchgeführt werden: " + oClientInfo.oErrors.sErrText(), "", "");
                        rs.MoveNext();
                        continue;
                    }

                    rs.MoveNext();
                }
            }

            #endregion

            #region del alte Logeinträge ab 10000 Einträgen

            int lMaxLogID = DataMethods.glGetDBValue(oClientInfo, "MAX(LogID)", "tdAmazonMessageLog", "", 0, wfEnumDataSources.wfDataSourceClient);
            // Same trim as the price job: with a maximum LogID of 25000, rows below 15000 are
            // deleted.
            DataMethods2.glDBDelete(oClientInfo, "tdAmazonMessageLog", "LogID<" + (lMaxLogID - 10000).ToString());

            #endregion

            // Normal exit; every early return above also releases this lock.
            SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimerUpdateStock", "0");
        }

        /// <summary>
        /// Fulfillment an Amazon übertragen/aktualisieren
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <remarks></remarks>
        private void mUpdateFulfillmentInformation(ClientInfo oClientInfo)
        {
            // Only the FeedsAPI phase exists here, so marketplaces without a NetConnAccountID get
            // no fulfillment feed from this job.
            int lTimerInterval;
            string sError = "";
            DateTime dtLastUpdate;

            // Exclusive lock on AMWS_TimerUpdateFulfillment; if it cannot be set, the pass returns
            // at once.
            if (!SysLocks.gbSetSysLock(oClientInfo, wfEnumSysLockTypes.wfSysLockTypeExclusive, "AMWS_TimerUpdateFulfillment", "0", ref sError))
            {
                return;
            }

            #region 1. Angebotsfeed erstellen und an  Amazon senden

            lTimerInterval = Tools.glGetAmazonProperty(oClientInfo, "AMWS_TimeUpdateFulfillment");
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "MarketplaceID", "tdAmazonMarketplaces", "NetConnAccountID<>'' AND NetConnAccountID is not null", "", "", wfEnumDataSources.wfDataSourceClient);

            //Abschnittsfeed für jeden Amazon Marktplatz erstellen und an Amazon senden
            //Es ist ein Abschnittsfeed für jeden Marktplatz auf dem wir im Auftritt sind
            while (!rs.EOF)
            {
                int lMarketPlace = rs.Item("MarketplaceID").lValue;
                // Newest FeedsAPI POST_ORDER_FULFILLMENT_DATA call for this marketplace, or new
                // DateTime(0) when there is none.
                dtLastUpdate = DataMethods.gdtGetDBValuePQ(oClientInfo, "CallTime", "tdAmazonMWSProtocol", "WebServiceType='FeedsAPI' AND FeedType='POST_ORDER_FULFILLMENT_DATA' AND MarketplaceID=@MarketplaceID ORDER BY CallTime DESC", new QueryParams("MarketplaceID", lMarketPlace), new DateTime(0), wfEnumDataSources.wfDataSourceClient);

                // Due rule with a two-minute margin: with interval 10 and a last call at 12:00,
                // the feed is sent again only after 12:12.
                if (dtLastUpdate == DataTypeFunctions.dtNull || dtLastUpdate.AddMinutes(lTimerInterval) < DateTime.Now.AddMinutes(-2)) //2Minuten
                {
                    FeedHelper oHelper = new OrderFulfillmentSP();
                    // A failed init is logged against the marketplace and the loop continues.
                    if (!oHelper.gbInit(oClientInfo, lMarketPlace, false))
                    {
                        Tools.gWriteLog(oClientInfo, "Versandübertragung. Feed konnte nicht geladen werden: " + oClientInfo.oErrors.sErrText(), "AmazonMarketplaces", rs.Item("MarketplaceID").sValue);
                        rs.MoveNext();
                        continue;
                    }

                    // A closed throttle stops the job and skips the log trim until the next run.
                    if (!Tools.gbNextCallPossible(oClientInfo, "FeedsAPI"))
                    {
                        SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimerUpdateFulfillment", "0");
                        Tools.gWriteLog(oClientInfo, "Feed konnte nicht gestartet werden, es ist nur 1 Feed alle 2 Minuten erlaubt", "AmazonMarketplaces", rs.Item("MarketplaceID").sValue);
                        return; //Abschnittsupdate muss beendet werden
                    }

                    // A failed feed is logged and only affects this marketplace.
                    if (!oHelper.gbProcessFeed(oClientInfo))
                    {
                        Tools.gWriteLog(oClientInfo, "Versandübertragung konnte nicht durchgeführt werden: " + oClientInfo.oErrors.sErrText(), "", "");
                        rs.MoveNext();
                        continue;
                    }
                }

                rs.MoveNext();
            }

            #endregion

            #region del alte Logeinträge ab 10000 Einträgen

            int lMaxLogID = DataMethods.glGetDBValue(oClientInfo, "MAX(LogID)", "tdAmazonMessageLog", "", 0, wfEnumDataSources.wfDataSourceClient);
            // Keeps the newest 10000 ids; on an empty table the bound is -10000.
            DataMethods2.glDBDelete(oClientInfo, "tdAmazonMessageLog", "LogID<" + (lMaxLogID - 10000).ToString());

            #endregion

            SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimerUpdateFulfillment", "0");
        }

        /// <summary>
        /// Aufträge/Rechnungen aus Amazon importieren
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <remarks></remarks>
        private void mImportOrders(ClientInfo oClientInfo)
        {
            string sError = "";
            // Rebuilt for each marketplace from the report settings inside the loop.
            string sCallTimeField = "";

            // This job locks under the property name AMWS_TimeImportOrders, which is also the key
            // OnBefore releases on an exception.
            if (!SysLocks.gbSetSysLock(oClientInfo, wfEnumSysLockTypes.wfSysLockTypeExclusive, "AMWS_TimeImportOrders", "0", ref sError))
            {
                return;
            }

            int lTimerInterval = Tools.glGetAmazonProperty(oClientInfo, "AMWS_TimeImportOrders");
            // Zero means disabled; the lock is released before returning.
            if (lTimerInterval == 0)
            {
                SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimeImportOrders", "0");
                return;
            }

            // Global gate: the newest ReportsAPI call of any marketplace and report type. With
            // interval 10 and a last call at 12:00, 12:10 >= now-14 holds until 12:24, so the
            // whole import waits until then.
            DateTime dtTestDate = DataMethods.gdtGetDBValue(oClientInfo, "CallTime", "tdAmazonMWSProtocol", "WebServiceType='ReportsAPI' ORDER BY CallTime DESC", new DateTime(0), wfEnumDataSources.wfDataSourceClient);

            //Es gibt einen zeitlichen Mindestabstand von 10 Minuten zwischen 2 Anfragen
            if(dtTestDate != DataTypeFunctions.dtNull && dtTestDate.AddMinutes(lTimerInterval) >= DateTime.Now.AddMinutes(-14))
            {
                SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimeImportOrders", "0");
                return;
            }

            // Only marketplaces with a NetConnAccountID are imported.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "MarketplaceID", "tdAmazonMarketplaces", "NetConnAccountID<>'' AND NetConnAccountID is not null", "", "", wfEnumDataSources.wfDataSourceClient);

            while (!rs.EOF)
            {
                // Clears errors left by the previous marketplace, so the error-text checks below
                // reflect only this one.
                oClientInfo.oErrors.bClear();

                // The invoicing report filter takes precedence when both properties are nonzero;
                // otherwise the FBA invoicing report filter is used.
                if (Tools.glGetAmazonProperty(oClientInfo, "GetReportDataInvoicing") != 0)
                {
                    sCallTimeField = "WebServiceType='ReportsAPI' AND MarketplaceID=@MarketplaceID AND FeedType = 'GET_FLAT_FILE_ORDER_REPORT_DATA_INVOICING' ORDER BY CallTime DESC";
                }
                else if (Tools.glGetAmazonProperty(oClientInfo, "GetReportFBADataInvoicing") != 0)
                {
                    sCallTimeField = "WebServiceType='ReportsAPI' AND FeedType = 'GET_AMAZON_FULFILLED_SHIPMENTS_DATA_INVOICING' AND MarketplaceID=@MarketplaceID ORDER BY CallTime DESC";
                }

                SalesOrderImportCSVReport oHelper = new SalesOrderImportCSVReport();

                int lMarketPlaceID = rs.Item("MarketplaceID").lValue;
                // A false init with empty error text counts as nothing to import and is not
                // logged.
                if (oHelper.gbInit(oClientInfo, lMarketPlaceID, false))
                {
                    // nur EU-FBA-Report ( Der getrennte Import für EU-FBA + normale Aufträge ist möglich da die Callzeiten erhalten bleiben)
                    if ((oHelper as SalesOrderImportCSVReport).bEUSelleraccount && (oHelper as SalesOrderImportCSVReport).bFBAReport && !(oHelper as SalesOrderImportCSVReport).bMFNReport)
                    {
                        // EU seller accounts that request only the FBA report use a separate gate
                        // on the newest FBA invoicing report call, not filtered by marketplace.
                        // Because each report type keeps its own call times, the FBA import and
                        // the normal import can run independently.
                        dtTestDate = DataMethods.gdtGetDBValue(oClientInfo, "CallTime", "tdAmazonMWSProtocol", "WebServiceType='ReportsAPI' AND FeedType = 'GET_AMAZON_FULFILLED_SHIPMENTS_DATA_INVOICING' ORDER BY CallTime DESC", new DateTime(0), wfEnumDataSources.wfDataSourceClient);
                        // With interval 10, the last FBA call must be older than 129 minutes: a
                        // call at 12:00 allows the next run only after 14:09.
                        if (dtTestDate == DataTypeFunctions.dtNull || dtTestDate.AddMinutes(lTimerInterval) < DateTime.Now.AddMinutes(-119) )
                        {
                            // A false return is logged only when error text was set; the details
                            // stay in the Amazon protocol.
                            if (!(oHelper as SalesOrderImportCSVReport).gbImportSalesOrders(oClientInfo) && oClientInfo.oErrors.sErrText().bIsNotNullOrEmpty())
                            {
                                Tools.gWriteLog(oClientInfo, "EU-FBA-Belegimport konnte nicht durchgeführt werden. Bei einem Fehler stehen die Details im Amazon Protokoll oder in der Ereignisanzeige", "", "");
                            }
                        }
                    }
                    else
                    {
                        // Per-marketplace gate using the filter chosen above, with the same
                        // 14-minute margin as the global gate: with interval 10, a call at 09:00
                        // blocks until 09:24.
                        dtTestDate = DataMethods.gdtGetDBValuePQ(oClientInfo, "CallTime", "tdAmazonMWSProtocol", sCallTimeField, new QueryParams("MarketplaceID", lMarketPlaceID), new DateTime(0), wfEnumDataSources.wfDataSourceClient);
                        //Es gibt einen zeitlichen Mindestabstand von 10 Minuten zwischen 2 Anfragen
                        if (dtTestDate == DataTypeFunctions.dtNull || dtTestDate.AddMinutes(lTimerInterval) < DateTime.Now.AddMinutes(-14))
                        {
                            // As in the EU-FBA branch, a false return without error text is not
                            // logged.
                            if (!oHelper.gbImportSalesOrders(oClientInfo) && oClientInfo.oErrors.sErrText().bIsNotNullOrEmpty())
                            {
                                Tools.gWriteLog(oClientInfo, "Belegimport konnte nicht durchgeführt werden. Bei einem Fehler stehen die Details im Amazon Protokoll oder in der Ereignisanzeige", "", "");
                            }
                        }    
                    }
                    
                }
                else
                {
                    if (oClientInfo.oErrors.sErrText().bIsNotNullOrEmpty())
                    {
                        Tools.gWriteLog(oClientInfo, "Belegimport. Marktplatz konnte nicht geladen werden: " + oClientInfo.oErrors.sErrText(), "AmazonMarketplaces", lMarketPlaceID.ToString());
                    }
                }

                rs.MoveNext();
            }
            // Released after all marketplaces have been handled; the earlier returns release it
            // themselves.
            SysLocks.gReleaseSysLock(oClientInfo, "AMWS_TimeImportOrders", "0");
        }

        /// <summary>
        /// Aufträge/Rechnungen an Amazon übertragen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <remarks></remarks>
        private void mUploadOrders(ClientInfo oClientInfo)
        {
            string sError = "";
            // Exclusive lock on AMWS_UploadOrders; if it cannot be set, another upload is running
            // and this pass ends.
            if (!SysLocks.gbSetSysLock(oClientInfo, wfEnumSysLockTypes.wfSysLockTypeExclusive, "AMWS_UploadOrders", "0", ref sError))
            {
                return;
            }

            // One recordset of marketplaces with a NetConnAccountID serves both the prepare pass
            // and the upload pass.
            Recordset rs = DataMethods.grsGetDBRecordset(oClientInfo, "MarketplaceID", "tdAmazonMarketplaces", "NetConnAccountID<>'' AND NetConnAccountID is not null", "", "", wfEnumDataSources.wfDataSourceClient);

            // Belegübergabenvorbereitung einführen, sodass 2 Schritte vorhanden sind:
            // Zum einen das Übergeben, damit wir Vorbereitungssätze in der DB haben können die nicht angeeckt werden bis zur Übergabe. Darunter fallen
            // auch die bereitgestellten Artikeldaten und Versandkosteninformation. 
            // Als 2. soll bei der Übergabe die Vorbereitung abgefragt und übergeben werden.
            if (Tools.glGetAmazonProperty(oClientInfo, "AMWS_UploadOrdersPrepare") != 0)
            {
                // Übergabevorbereitung
                while (!rs.EOF)
                {
                    // Prepare pass: builds preparation records for each marketplace when
                    // AMWS_UploadOrdersPrepare is nonzero; a failed prepare is logged and the
                    // other marketplaces are still prepared.
                    int lMarketPlaceID = rs.Item("MarketplaceID").lValue;
                    OrderUploadSP oOrder = new OrderUploadSP();
                    ((FeedHelper)oOrder).gbInit(oClientInfo, lMarketPlaceID, false);
                    if (!oOrder.gbOrderUploadPrepare(oClientInfo))
                    {
                        Tools.gWriteLog(oClientInfo, "Fehler beim automatischen vorbereiten des Beleguploads: " + oClientInfo.oErrors.sErrText(), "", "");
                    }
                    rs.MoveNext();
                }
            }

            // Übergabe
            rs.MoveFirst();
            // The prepare pass leaves the recordset at EOF, so the MoveFirst above rewinds it
            // before the upload pass reuses it.
            while (!rs.EOF)
            {
                // Resets errors so the texts logged below belong to this marketplace.
                oClientInfo.oErrors.bClear();

                int lMarketPlaceID = rs.Item("MarketplaceID").lValue;

                QueryParams paras = new QueryParams();
                // The marketplace id is bound as an integer parameter rather than concatenated.
                paras.AddParamInt("MarketplaceID", lMarketPlaceID);

                // nur die vorbereiteten Sätze (auch bei Fehlern neu vorbereiten) übergeben.
                Recordset rs2 = DataMethods.grsGetDBRecordsetCachePQ(oClientInfo, "*", "tdAmazonOrdersUpload", "UploadState=0 and MarketplaceID=@MarketplaceID", paras,"","", wfEnumDataSources.wfDataSourceClient);
                // rs2 holds the rows of tdAmazonOrdersUpload still waiting for upload
                // (UploadState=0) for this marketplace. Each row triggers its own init and feed
                // run for the marketplace, and an empty result sends nothing.
                while (!rs2.EOF)
                {
                    OrderUploadSP oOrder = new OrderUploadSP();
                    // A failed init is logged against the marketplace from the outer recordset and
                    // the next pending row is tried.
                    if (!((FeedHelper)oOrder).gbInit(oClientInfo, lMarketPlaceID, false))
                    {
                        Tools.gWriteLog(oClientInfo, "Rechnungsupload. Feed konnte nicht geladen werden: " + oClientInfo.oErrors.sErrText(), "AmazonMarketplaces", rs.Item("MarketplaceID").sValue);
                        rs2.MoveNext();
                        continue;
                    }
                    else
                    if (!((FeedHelper)oOrder).gbProcessFeed(oClientInfo))
                    {
                        Tools.gWriteLog(oClientInfo, "Rechnungsupload konnte nicht durchgeführt werden: " + oClientInfo.oErrors.sErrText(), "", "");
                        rs2.MoveNext();
                        continue;
                    }
                    // Advances past a row whose feed ran without error.
                    rs2.MoveNext();
                }
                // Moves to the next marketplace once all of its pending rows have been handled.
                rs.MoveNext();
            }

            // Same trim as the feed jobs: with a maximum LogID of 25000, rows below 15000 are
            // deleted.
            int lMaxLogID = DataMethods.glGetDBValue(oClientInfo, "MAX(LogID)", "tdAmazonMessageLog", "", 0, wfEnumDataSources.wfDataSourceClient);
            DataMethods2.glDBDelete(oClientInfo, "tdAmazonMessageLog", "LogID<" + (lMaxLogID - 10000).ToString());

            // Normal exit; the only return earlier in this method happens before the lock is
            // taken.
            SysLocks.gReleaseSysLock(oClientInfo, "AMWS_UploadOrders", "0");
        }

        #endregion
    }
}
