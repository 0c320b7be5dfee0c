/*
 * Holds two event handlers. One deletes all local appointments for the ID in sParams after an
 * entity is deleted. The other does its work in the before hook of a timer event: it walks the
 * active Exchange connections not flagged as running and synchronises each. For each connection it
 * checks the back-off and the owner's user and database, builds the user's connection data, opens
 * the service, picks a sync class by data type and calls gSync. TransferIsRunning works as a
 * per-connection claim that is set before the work and cleared again in a finally block.
 */
using System;
using dorrador.IBase.Inofmation;
using Microsoft.Exchange.WebServices.Data;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
#nullable disable

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
    public sealed class ExchangeConnectorEntityDeleteSysEvent : dorrador.Sys.Main.ISysEvents
   {
        /// <summary>
        /// The ID parsed from sParams is handed straight to
        /// AppointmentMethods.gbDeleteAllLocalAppointments; the publisher and event name are not
        /// consulted.
        /// </summary>
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
            int lOriginTaskID = 0;
            lOriginTaskID = DataTypeFunctions.glCInt(sParams);
            AppointmentMethods.gbDeleteAllLocalAppointments(oClientInfo, lOriginTaskID);
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
        }

        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
        {
        }
    }


    public class ExchangeConnectorTimerService : dorrador.Sys.Main.ISysEvents
    {
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
        {
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bCancel, ref string sMsg)
        {
            int lRecords = 0;

            try
            {
                // Earlier errors on oClientInfo are cleared so this run starts with an empty error
                // list.
                oClientInfo.oErrors.bClear();
                DynamicObject _oOptions = new DynamicObject();
                // sParams is loaded into a DynamicObject. Its DBName property later decides
                // whether the owner user still has this database.
                _oOptions.gbNew(sParams);
                string sDBName = _oOptions.get_sProp("DBName");

                // –––––––––––––  Reset Transfers
                lRecords = DataMethods2.glDBUpdate(oClientInfo, ExchangeColumns._STR_TableExchangeConnections, "TransferIsRunning=0", " InActive=0 AND TransferIsRunning=-1 AND LastTransferStart<DATEADD(hour,-1,getdate()) ");

                // –––––––––––––  Server Version aus der Informationstabelle lesen
                ExchangeVersion ExchangeServerVersion = dorrador.TalsaLor.Base.ExchangeConnector.ExchangeMethods.goGetEWSVersion(oClientInfo);

                // –––––––––––––  Tabelle mit den aktiven Verbindungen lesen
                Recordset rsExchange = DataMethods.grsGetDBRecordset(oClientInfo, ApplicationColumns._STR_ColumnsExchangeConnection,
                    ExchangeColumns._STR_TableExchangeConnections, "Inactive=0 AND isNull(TransferIsRunning,0)=0", "");
                // The limit on errors is read from the general properties, with 50 passed as the
                // default.
                int lAllowedErrorCount = GeneralProperties.glGetGeneralProperty(oClientInfo, ExchangeColumns._STR_GP_MAXERRORCOUNT, 50);

                // The recordset only holds active connections whose TransferIsRunning was 0 or
                // null when read. Flags left at -1 for over an hour were reset to 0 just before,
                // so an aborted run cannot keep a connection claimed indefinitely.
                while (!rsExchange.EOF)
                {
                    // These are read outside the try so the catch and finally blocks can use the
                    // ID and the log flag.
                    int lConnectionID = rsExchange.get_Item(ExchangeColumns._STR_Column_ConnectionID).lValue;
                    bool bLogInfo = rsExchange.get_Item(ExchangeColumns._STR_Column_LogInfo).bValue;
                    try
                    {
                        // The running flag is read again from the database for each row, because
                        // the recordset was read earlier and another run may have claimed this
                        // connection since then.
                        bool bIsRunning = DataMethods.gbGetDBValue(oClientInfo, ExchangeColumns._STR_Column_TransferIsRunning, ExchangeColumns._STR_TableExchangeConnections, "ExchangeConnectionID=" + lConnectionID.ToString(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                        int lErrorCount = rsExchange.get_Item(ExchangeColumns._STR_Column_ErrorCount).lValue;
                        DateTime dtLastError = rsExchange.get_Item(ExchangeColumns._STR_Column_LastErrorDate).dtValue;
                        // This is the back-off. With 0 or 1 errors the connection runs at once.
                        // Otherwise it waits 10 + 2·n·√n minutes after the last error: n=4 gives
                        // 10+2·4·2 = 26 minutes, and n=9 gives 64 minutes.
                        if (!bIsRunning && (lErrorCount < 2 || dtLastError.AddMinutes(10 + 2 * lErrorCount * Math.Sqrt(lErrorCount)) < DateTime.Now))
                        {      // bei Fehlern neuer Start nach x min   alleine, da  LastTransferStart zu Durchnummerierung der Daten verwendet wird

                            // Once the error count exceeds the allowed limit, the connection is
                            // set inactive via mSetInActive.
                            if (lErrorCount > lAllowedErrorCount)
                            {
                                dorrador.TalsaLor.Base.ExchangeConnector.ExchangeMethods.mSetInActive(oClientInfo, lConnectionID);
                            }
                            // Claims the connection by setting TransferIsRunning=-1 with the start
                            // time. The one-hour reset and the recordset filter rely on this, and
                            // the finally block clears it again.
                            lRecords = DataMethods2.glDBUpdate(oClientInfo, ExchangeColumns._STR_TableExchangeConnections, "TransferIsRunning=-1,LastTransferStart=getdate()", "ExchangeConnectionID=" + lConnectionID.ToString());
                            string sUserInitial = rsExchange.get_Item(ExchangeColumns._STR_Column_OwnerUserInitial).sValue;
                            // Sync is skipped when the owner user is inactive in tsUsers or has no
                            // tsUserDatabases row for the DBName from sParams. Both lookups use
                            // the system data source.
                            bool bERPVerbindungInactiv = DataMethods.gbGetDBValue(oClientInfo, "InActive", "tsUsers", "UserName=" + sUserInitial.gs2Sql(), false, PublicEnums.wfEnumDataSources.wfDataSourceSystem);
                            if (!bERPVerbindungInactiv)
                                bERPVerbindungInactiv = !DataMethods.gbDBExists(oClientInfo, "DatabaseName", "tsUserDatabases", "UserID=" + sUserInitial.gs2Sql() + " AND DatabaseName=" + sDBName.gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceSystem);

                            if (!bERPVerbindungInactiv)
                            {
                                ExchangeUserData oUserData = new ExchangeUserData(ExchangeServerVersion);
                                oUserData.oClientInfo = oClientInfo;
                                oUserData.lExchangeConnectionID = lConnectionID;
                                oUserData.sEmailAddress = rsExchange.get_Item(ExchangeColumns._STR_Column_MailAddress).sValue;
                                // The URL stored for the mail address is tried first, then the
                                // general one. If both are empty, no URL is set on oUserData.
                                string sURL = dorrador.TalsaLor.Base.ExchangeConnector.ExchangeMethods.gsGetExchangeURL(oClientInfo, oUserData.sEmailAddress);
                                if (string.IsNullOrEmpty(sURL))
                                    sURL = dorrador.TalsaLor.Base.ExchangeConnector.ExchangeMethods.gsGetExchangeURL(oClientInfo);
                                if (sURL.Length > 0)
                                    oUserData.oExchangeURL = new Uri(sURL);
                                oUserData.sLoginname = rsExchange.get_Item(ExchangeColumns._STR_Column_LoginName).sValue;
                                // Password and client secret are stored encrypted and are
                                // decrypted here before use.
                                oUserData.sPassword = dorrador.TalsaLor.Base.ExchangeConnector.ExchangeMethods.gsDecryptPwd(rsExchange.get_Item(ExchangeColumns._STR_Column_LoginPassword).sValue);
                                oUserData.bLogInfo = bLogInfo;
                                oUserData.sTenantName = rsExchange.get_Item(ExchangeColumns._STR_Column_TenantName).sValue;
                                oUserData.sClientId = rsExchange.get_Item(ExchangeColumns._STR_Column_ClientId).sValue;
                                oUserData.sClientSecret = dorrador.TalsaLor.Base.ExchangeConnector.ExchangeMethods.gsDecryptPwd(rsExchange.get_Item(ExchangeColumns._STR_Column_ClientSecret).sValue);

                                // –––––––––––––  Verbindung und Ordner lesen
                                ExchangeService oService = dorrador.TalsaLor.Base.ExchangeConnector.ExchangeMethods.goGetExchangeService(oClientInfo, ref oUserData);
                                // Without a service the row is skipped. MoveNext must come before
                                // continue, because continue jumps past the MoveNext at the end of
                                // the loop. The finally block still clears the running flag.
                                if (oService == null)
                                {
                                    rsExchange.MoveNext();
                                    continue;
                                }
                                // oUserData is passed by ref, so the service call may leave a
                                // different URL in it. That URL is then saved for the mail
                                // address.
                                if (oUserData.oExchangeURL != null && oUserData.oExchangeURL.OriginalString != sURL)
                                {
                                    dorrador.TalsaLor.Base.ExchangeConnector.ExchangeMethods.gbSetExchangeURL(oClientInfo, oUserData.sEmailAddress, oUserData.oExchangeURL.OriginalString);
                                }
                                Base.ExchangeConnector.SyncMethods SyncMethod = null;
                                int iSyncDirection = (int)rsExchange.get_Item(ExchangeColumns._STR_Column_SyncDirection).lValue;
                                string sCalendarExchangeFolderID = rsExchange.get_Item("CalendarExchangeFolderID").sValue;
                                // Calendar and task sync need a folder found from
                                // CalendarExchangeFolderID and are dropped when it is null.
                                // Address sync has no such check. An unknown data type leaves
                                // SyncMethod null.
                                switch (rsExchange.get_Item(ExchangeColumns._STR_Column_SyncDataType).sValue)
                                {
                                    case ExchangeColumns._STR_SynDataType_Calendar:
                                        // Calendar Methode
                                        SyncMethod = new AppointmentMethods(oClientInfo, sUserInitial, bLogInfo, oService, sCalendarExchangeFolderID, lConnectionID, rsExchange.get_Item(ExchangeColumns._STR_Column_ResourceID).lValue, ExchangeServerVersion);
                                        if (SyncMethod.oFolder == null)
                                            SyncMethod = null;

                                        break;
                                    case ExchangeColumns._STR_SynDataType_Task:
                                        // Task Methode
                                        SyncMethod = new TaskMethods(oClientInfo, sUserInitial, bLogInfo, oService, sCalendarExchangeFolderID, lConnectionID, ExchangeServerVersion);
                                        if (SyncMethod.oFolder == null)
                                            SyncMethod = null;
                                        break;
                                    case ExchangeColumns._STR_SynDataType_Addresses:
                                        // Addresses Methode
                                        SyncMethod = new AddressMethods(oClientInfo, sUserInitial, bLogInfo, oService, lConnectionID, ExchangeServerVersion);
                                        break;
                                }
                                // A null SyncMethod sets the connection inactive; the message is
                                // logged only when LogInfo is on.
                                if (SyncMethod == null)
                                {
                                    dorrador.TalsaLor.Base.ExchangeConnector.ExchangeMethods.mSetInActive(oClientInfo, lConnectionID);
                                    if (bLogInfo)
                                        oClientInfo.LogSysEvent("Sync bei Verbindung " + rsExchange.get_Item(ExchangeColumns._STR_Column_ConnectionDesc).sValue + " nicht durchgeführt: Order konnte nicht gefunden werden");
                                }
                                else
                                {
                                    SyncMethod.mlSetInaktivOption = rsExchange.get_Item(ExchangeColumns._STR_Column_SetInaktivOption).lValue;
                                    // A value of 0 on the connection falls back to the general
                                    // property SetInaktivOption.
                                    if (SyncMethod.mlSetInaktivOption == 0)
                                    {
                                        SyncMethod.mlSetInaktivOption = GeneralProperties.glGetGeneralProperty(oClientInfo, "SetInaktivOption", -1, 0);
                                    }
                                    SyncMethod.gSync(iSyncDirection);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure for one connection raises its error count, which feeds the
                        // back-off and the limit above. The loop then moves on to the next row.
                        dorrador.TalsaLor.Base.ExchangeConnector.ExchangeMethods.mIncreaseErrorCount(oClientInfo, lConnectionID);
                        if (bLogInfo)
                            oClientInfo.LogSysEvent("Fehler Schleife in ExchangeConnectorTimerService: ConnectionID:" + lConnectionID.ToString() + " Ex:" + e.Message);
                    }
                    finally
                    {
                        // Clears the claim on the success path, the skip path and after an error
                        // alike.
                        lRecords = DataMethods2.glDBUpdate(oClientInfo, ExchangeColumns._STR_TableExchangeConnections, "TransferIsRunning=0", "ExchangeConnectionID=" + lConnectionID.ToString());
                    }
                    rsExchange.MoveNext();

                }
            }
            catch (Exception e)
            {
                // Failures outside the per-connection block, such as reading the connection table,
                // end the whole run. They are logged without checking LogInfo.
                oClientInfo.LogSysEvent("Fehler in ExchangeConnectorTimerService: " + e.Message);
            }
        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {
        }
    }
}
