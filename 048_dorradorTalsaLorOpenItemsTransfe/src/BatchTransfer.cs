/*
 * Transfers accounting records to an external bookkeeping application through a pluggable
 * AccInterface, and reverses such transfers. moGetInterface resolves the target application for a
 * division from the settings table, lets an event override the component and class names, and
 * creates the interface object. Most entry points obtain an interface through it, open a transfer
 * with goInitTransfer and close it again with gCloseTransfer. glTransferBatch selects open
 * records, writes a batch header and calls gbTransferItem for each record inside one database
 * transaction, sharing a single interface and transfer. gbTransferItem and gbUndoTransferItem hold
 * an exclusive system lock per TransferID while they update tdTransferAccounting and
 * tdTransferAccountingBatchItems, and open items can be read per customer in one call or through a
 * start/read/close sequence that keeps the interface and transfer in a DynamicObject.
 */
using System;

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;


namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    /// <summary>
    /// Only static methods and no fields, so nothing is kept between calls; the interface and the
    /// transfer handle are passed explicitly from one method to the next.
    /// </summary>
    public class BatchTransfer
    {
        /// <summary>
        /// Transfers one tdTransferAccounting record and returns whether it succeeded. When
        /// oInterface is null it opens its own interface and transfer, starts the transfer, and
        /// closes it at the end. When called from glTransferBatch it reuses the caller's interface,
        /// transfer and lTargetApp. Whatever the outcome, it writes the record's status and a
        /// batch-item row, raises an after-event, and releases the lock.
        /// </summary>
        public static bool gbTransferItem(dorrador.Sys.Data.ClientInfo oClientInfo, int lTransferID, int lTransferBatch, AccInterface oInterface = null, object oTransfer = null, int lTargetApp = 0)
        {

            int lBatchItemID;
            bool bResult;
            string sErrorMessage = "", sWhereOld;
            bool bNewTransfer = false;
            string sExternalID = "";

            bResult = true;

            //Wenn zuvor kein Interface übergeben wurde, hier eines öffnen und einen Transfer starten
            if (oInterface == null)
            {
                // A division of 0 stored on the record falls back to the client's current
                // division.
                int lDivisionNr = DataMethods.glGetDBValue(oClientInfo, "DivisionNr", "tdTransferAccounting", "TransferID=" + lTransferID);
                if (lDivisionNr == 0)
                    lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;

                // lTargetApp is passed by reference. If it is 0, moGetInterface fills it from the
                // division settings, and that value later goes into the batch-item row.
                oInterface = moGetInterface(oClientInfo, lDivisionNr, ref lTargetApp);

                if (oInterface == null)
                {
                    //Fehler in Transfer Mgr
                    oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Interner Fehler bei Fibu-Übergabe: Applikation konnte nicht geöffnet werden"), "");
                    bResult = false;
                }

                else
                {
                    // goInitTransfer returns the transfer handle passed to every later interface
                    // call; null means it could not be opened.
                    oTransfer = oInterface.goInitTransfer(oClientInfo, lDivisionNr);

                    if (oTransfer == null)
                        bResult = false;

                    else
                    {
                        // Marks that this call owns the transfer, so it is closed below. A
                        // transfer passed in by the caller stays open.
                        bNewTransfer = true;
                        DynamicObject oParams = new DynamicObject();
                        oParams.set_Prop("TransferType", 1);

                        //gespeicherte Ubergabedaten lesen
                        DateTime dtDateTo;
                        // Date range for the header: a BookingDate in the session cache gives a
                        // one-day range with DateFrom equal to DateTo. Otherwise the cached
                        // BookingPeriod, or the client's current period when that is 0, is
                        // converted to its first and last date.
                        DateTime dtDateFrom = DataTypeFunctions.gdtCDate(oClientInfo.oSessionCache.gvntGetValue("Accounting", "Transfer", "BookingDate", DateTime.MinValue));
                        if (dtDateFrom == DateTime.MinValue)
                        {
                            int lPeriod = oClientInfo.oSessionCache.glGetValue("Accounting", "Transfer", "BookingPeriod", 0);
                            if (lPeriod == 0)
                            {
                                lPeriod = oClientInfo.oClientProperties.lCurrentPeriod;
                            }
                            dtDateFrom = Period.gdtPeriod2Date(oClientInfo, lPeriod, true);
                            dtDateTo = Period.gdtPeriod2Date(oClientInfo, lPeriod, false);
                        }
                        else
                        {
                            dtDateTo = dtDateFrom;
                        }


                        oParams.set_Prop("DateFrom", dtDateFrom);
                        oParams.set_Prop("DateTo", dtDateTo);

                        // Errors already present are kept; the generic header message is added
                        // only when the failed start left none.
                        if (!oInterface.gbStartTransfer(oClientInfo, oTransfer, oParams, true))
                        {
                            if (oClientInfo.oErrors.lCount() == 0)
                                oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Interner Fehler bei Fibu-Übergabe: Datenheader konnte nicht geschrieben werden"), "");
                            bResult = false;
                        }
                    }
                }
            }

            //Sysdatensatz laden
            if (!SysLocks.gbSetSysLock(oClientInfo, Sys.Main.PublicEnums.wfEnumSysLockTypes.wfSysLockTypeExclusive, "TransferAccounting", Convert.ToString(lTransferID), ref sErrorMessage))
            {
                // A lock failure does not return early; it only clears bResult, so the record is
                // still marked and logged below.
                oClientInfo.oErrors.bAdd(0, sErrorMessage);
                bResult = false;
            }

            //Datensatz auf Status 'Übergeben' prüfen
            if (1 == DataMethods.glGetDBValue(oClientInfo, "TransferStatus", "tdTransferAccounting", "TransferID=" + lTransferID))
            {
                // A record already at status 1 is refused so it is not sent twice. The status
                // update below also leaves it at 1.
                oClientInfo.oErrors.bAdd(0, StringFunctions.Replace(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Der Satz '$1' wurde bereits übergeben"), "$1", Convert.ToString(lTransferID)));
                bResult = false;
            }

            if (bResult)
            {
                // Reached only when every earlier check passed. Errors collected so far are
                // cleared so that the text stored in the batch item comes only from
                // gbProcessTransfer.
                oClientInfo.oErrors.bClear();
                // sExternalID is filled by the interface and stored in the batch item.
                bResult = oInterface.gbProcessTransfer(oClientInfo, oTransfer, lTransferID, ref sExternalID);
            }

            //Datensätze im Batch updaten
            if (bResult) sWhereOld = "TransferStatus=1"; else sWhereOld = "TransferStatus=2";
            // sWhereOld here is the SET part: status 1 on success, 2 on failure. The condition
            // TransferStatus<>1 keeps an already transferred record from being set back to 2, for
            // example when the status check above failed.
            DataMethods2.glDBUpdate(oClientInfo, "tdTransferAccounting", sWhereOld, "TransferID=" + lTransferID + " AND TransferStatus<>1");

            //BatchItem schreiben, in diesem wird die TransferID, das Datum, die App und der Status festgehalten
            lBatchItemID = RecordID.glGetNextRecordID(oClientInfo, "tdTransferAccountingBatchItems");
            // Each attempt, successful or not, appends a batch-item row with the booking date and
            // target application. On success the row gets status 1 and any warnings as its
            // message; on failure it gets status 2 and the full error text. Both texts are cut to
            // 255 characters.
            sWhereOld = "INSERT INTO tdTransferAccountingBatchItems " +
                        " (BatchItemID,BatchID,TransferID,TransferDate,TargetApp,TransferStatus,ErrorMessage,ExternalID) " +
                        " VALUES (" + lBatchItemID + "," + lTransferBatch + "," + lTransferID + "," + DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate) + "," + lTargetApp + ",";
            if (bResult)
                sWhereOld += "1," + oClientInfo.oErrors.sErrText(Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeWarning).gs2Sql(255);
            else
                sWhereOld += "2," + DataTools.gsStr2Sql(StringFunctions.Left(oClientInfo.oErrors.sErrText(), 255));
            // sExternalID stays empty when processing did not run.
            sWhereOld += "," + DataTools.gsStr2Sql(sExternalID) + ")";
            DataMethods2.glDBExecute(oClientInfo, sWhereOld);

            DynamicObject oTrfOfo = new DynamicObject();
            oTrfOfo.set_Prop("Result", bResult);
            oTrfOfo.set_Prop("TransferID", lTransferID);
            oTrfOfo.set_Prop("BatchID", lTransferBatch);
            oTrfOfo.set_Prop("BatchItemID", lBatchItemID);
            oTrfOfo.set_Prop("TargetApp", lTargetApp);
            // Listeners receive the result and the new BatchItemID after the row is written.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "TransferAccounting", "TransferItem", "", oTrfOfo);

            //wenn neu eröffnet wurde, Transfer wieder schließen
            if (bNewTransfer)
                oInterface.gCloseTransfer(oClientInfo, oTransfer);

            // A -1 in this session-cache entry turns the returned result into failure, even though
            // the status 1 record update and batch-item row above are already written.
            if (bResult && oClientInfo.oSessionCache.glGetValue("AccTrans", "Datev", "Err", 0) == -1)
                bResult = false;    //DATEV CAN CANCEL Export from ProcessTransferItem

            //Sperre aufheben
            SysLocks.gReleaseSysLock(oClientInfo, "TransferAccounting", Convert.ToString(lTransferID));

            return bResult;
        }

        /// <summary>
        /// Opens an interface and transfer for the client's division, returns the open items of one
        /// customer as the XML string produced by the interface, and closes the transfer. Returns
        /// an empty string with an error added when either one cannot be opened.
        /// </summary>
        public static string gsXmlGetCustomerOpenItems(dorrador.Sys.Data.ClientInfo oClientInfo, int lCustomerID)
        {
            AccInterface oInterface;
            object oTransfer;
            int lTargetApp = 0;

            //Interface holen
            oInterface = moGetInterface(oClientInfo, oClientInfo.oClientProperties.lDivisionNr, ref lTargetApp);

            if (oInterface == null)
            {
                //Fehler in Transfer Mgr
                oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Auslesen der offenen Posten: Applikation konnte nicht geöffnet werden"), "");
                return "";
            }

            //Transfer eröffnen
            oTransfer = oInterface.goInitTransfer(oClientInfo, oClientInfo.oClientProperties.lDivisionNr);

            if (oTransfer == null)
            {
                oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Auslesen der offenen Posten: Transfer konnte nicht gestartet werden"), "");
                return "";
            }

            string tmp = oInterface.gsXmlGetOpenItemsCust(oClientInfo, oTransfer, lCustomerID);
            oInterface.gCloseTransfer(oClientInfo, oTransfer);

            return tmp;
        }


        /// <summary>
        /// First step of a batch read: opens the interface and transfer once and returns them in a
        /// DynamicObject under Interface and Transfer, or null on failure. Pass the result to
        /// gsXmlGetCustomerOpenItemsBatch for each customer and finally to gbCloseOpenItemsBatch.
        /// </summary>
        public static dorrador.Sys.Tools.DynamicObject goStartOpenItemsBatch(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            // gibt DynamicObject mit Interface und Transfer zurueck
            var oEmpty = new dorrador.Sys.Tools.DynamicObject();


            AccInterface oInterface;
            object oTransfer;
            int lTargetApp = 0;

            //Interface holen
            oInterface = moGetInterface(oClientInfo, oClientInfo.oClientProperties.lDivisionNr, ref lTargetApp);

            if (oInterface == null)
            {
                //Fehler in Transfer Mgr
                oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Auslesen der offenen Posten: Applikation konnte nicht geöffnet werden"), "");
                return null;
            }
            //Transfer eröffnen
            oTransfer = oInterface.goInitTransfer(oClientInfo, oClientInfo.oClientProperties.lDivisionNr);

            if (oTransfer == null)
            {
                oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Auslesen der offenen Posten: Transfer konnte nicht gestartet werden"), "");
                return null;
            }

            oEmpty.set_Prop("Interface", oInterface);
            oEmpty.set_Prop("Transfer", oTransfer);

            return oEmpty;
        }

        /// <summary>
        /// Reads one customer's open items with the interface and transfer held in oParams; the
        /// transfer stays open. A null oParams yields an empty string.
        /// </summary>
        public static string gsXmlGetCustomerOpenItemsBatch(dorrador.Sys.Data.ClientInfo oClientInfo, dorrador.Sys.Tools.DynamicObject oParams, int lCustomerID)
        {
            if (oParams == null)
                return "";

            // oParams is expected to come from goStartOpenItemsBatch; the stored values are cast
            // back to the interface type.
            var oInterface = (AccInterface)oParams.get_vntProp("Interface", null);
            var oTransfer = oParams.get_vntProp("Transfer", null);

            string tmp = oInterface.gsXmlGetOpenItemsCust(oClientInfo, oTransfer, lCustomerID);
            return tmp;
        }

        /// <summary>
        /// Ends a batch started by goStartOpenItemsBatch by closing its transfer. Returns false
        /// only when oParams is null.
        /// </summary>
        public static bool gbCloseOpenItemsBatch(dorrador.Sys.Data.ClientInfo oClientInfo, dorrador.Sys.Tools.DynamicObject oParams)
        {
            if (oParams == null)
                return false;

            var oInterface = (AccInterface)oParams.get_vntProp("Interface", null);
            var oTransfer = oParams.get_vntProp("Transfer", null);

            oInterface.gCloseTransfer(oClientInfo, oTransfer);

            return true;
        }

        /// <summary>
        /// Same as the overload below, with an empty parameter XML.
        /// </summary>
        public static int glTransferBatch(dorrador.Sys.Data.ClientInfo oClientInfo, int lItemType, DateTime dtDateFrom, DateTime dtDateTo, int lDivisionNr, string sBatchDesc)
        {
            return glTransferBatch(oClientInfo, lItemType, dtDateFrom, dtDateTo, lDivisionNr, sBatchDesc, "");
        }

        /// <summary>
        /// Transfers all open records that match item type, division and date range as one batch.
        /// Returns the new BatchID, or 0 when nothing was transferred or a step failed. lItemType 0
        /// means any type, and lDivisionNr 0 means the client's division.
        /// </summary>
        public static int glTransferBatch(dorrador.Sys.Data.ClientInfo oClientInfo, int lItemType, DateTime dtDateFrom, DateTime dtDateTo, int lDivisionNr, string sBatchDesc, string sParams)
        {
            string sSQL, sWhere;
            int lBatchID;
            Sys.Data.Recordset oRecordSet;

            AccInterface oInterface;
            object oTransfer;
            int lTargetApp = 0;

            //Standardbetriebsstätte auslesen falls keine angegeben
            if (lDivisionNr == 0)
                lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;

            //Datensaetze zum uebergeben suchen
            sWhere = "TransferStatus<>1";
            // The trailing flag adds the condition only when it is true, so item type 0 adds no
            // filter, and each date bound is added only when gbDate returns true for it.
            sWhere = DataTools.gsClauseAnd(sWhere, "ItemType=" + lItemType, lItemType!=0);
            sWhere = DataTools.gsClauseAnd(sWhere, "DivisionNr=" + lDivisionNr);
            sWhere = DataTools.gsClauseAnd(sWhere, "LogDate>=" + DataTools.gsDate2Sql(dtDateFrom), (DataTypeFunctions.gbDate(dtDateFrom)));
            sWhere = DataTools.gsClauseAnd(sWhere, "LogDate<=" + DataTools.gsDate2Sql(dtDateTo), (DataTypeFunctions.gbDate(dtDateTo)));

            // Handlers of GetItemClause may replace Clause. They also see the raw arguments and
            // the params XML, which they can use to build it.
            var oClauseData = new DynamicObject();

            oClauseData.set_Prop("Clause", sWhere);
            oClauseData.set_Prop("DateFrom", dtDateFrom);
            oClauseData.set_Prop("DateTo", dtDateTo);
            oClauseData.set_Prop("DivisionNr", lDivisionNr);
            oClauseData.set_Prop("ItemType", lItemType);
            oClauseData.set_Prop("ParamsXML", sParams);

            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "TransferAccountingBatch", "GetItemClause", "", oClauseData);

            sWhere = oClauseData.get_sProp("Clause");

            // Only TransferIDs are read, in ascending order, and they are processed in that order.
            oRecordSet = DataMethods.grsGetDBRecordset(oClientInfo, "TransferID", "tdTransferAccounting", sWhere, "", "TransferID");

            // When no record matches, a warning is reported and no batch row is written.
            if (oRecordSet.EOF)
            {
                oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Keine offenen Übergabesätze vorhanden!"), "", Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeWarning);
                return 0;
            }

            //Interface holen
            oInterface = moGetInterface(oClientInfo, lDivisionNr, ref lTargetApp);
            if (oInterface == null)
                return 0;

            //Transfer eröffnen
            oTransfer = oInterface.goInitTransfer(oClientInfo, lDivisionNr);

            if (oTransfer == null)
                return 0;

            //BatchID holen
            lBatchID = RecordID.glGetNextRecordID(oClientInfo, "tdTransferAccountingBatches");

            //Batch schreiben
            sSQL = "INSERT INTO tdTransferAccountingBatches" +
                   "(BatchID,UserID,BatchDesc,BatchDate,DivisionNr) " +
                   " VALUES (" + lBatchID + "," + oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," + DataTools.gsStr2Sql(sBatchDesc) + "," + DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate) + "," + lDivisionNr + ")";

            // The batch header is written before the transaction begins, with the current user and
            // the booking date.
            DataMethods2.glDBExecute(oClientInfo, sSQL);

            DynamicObject oParamsTransfer = new DynamicObject();

            oParamsTransfer.set_Prop("TransferType", 1);
            oParamsTransfer.set_Prop("DateFrom", dtDateFrom);
            oParamsTransfer.set_Prop("DateTo", dtDateTo);
            oParamsTransfer.set_Prop("BatchID", lBatchID);

            // The header gets the BatchID together with the date range, unlike the single-item
            // header in gbTransferItem.
            if (!oInterface.gbStartTransfer(oClientInfo, oTransfer, oParamsTransfer, true))
            {
                if (oClientInfo.oErrors.lCount() == 0)
                    oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Interner Fehler bei Fibu-Übergabe: Datenheader konnte nicht geschrieben werden"), "");
                return 0;
            }

            // From here on, item status updates and batch-item rows run inside this transaction,
            // which is committed or rolled back below.
            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

            while (!oRecordSet.EOF)
            {
                // The per-item result is ignored; failures are kept as status 2 rows and do not
                // stop the loop. Passing the shared interface and transfer means gbTransferItem
                // neither opens nor closes its own.
                gbTransferItem(oClientInfo, oRecordSet.get_Fields("TransferID").lValue, lBatchID, oInterface, oTransfer, lTargetApp);
                oRecordSet.MoveNext();
            }

            oRecordSet.Close();

            // The shared transfer is closed before the commit or rollback decision.
            oInterface.gCloseTransfer(oClientInfo, oTransfer);

            // Any nonzero value in this session-cache entry, not only -1, discards the batch: the
            // transaction is rolled back and 0 is returned.
            if (oClientInfo.oSessionCache.glGetValue("AccTrans", "Datev", "Err", 0) != 0)
                lBatchID = 0;

            if (lBatchID == 0)
                oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
            else
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo);

            return lBatchID;
        }

        /// <summary>
        /// Reverses one transferred record when it has exactly one batch item with status 1. It
        /// reuses a passed interface and transfer, and otherwise opens them for the record's
        /// division and the application the item was sent to. On success the record goes back to
        /// status 0 and the batch item to status 3.
        /// </summary>
        public static bool gbUndoTransferItem(dorrador.Sys.Data.ClientInfo oClientInfo, int lTransferID, AccInterface oInterface = null, object oTransfer = null)
        {
            string sErrorMessage = "";
            int lBatchItemID, lTargetApp = 0;
            string sWhere;
            bool bResult;
            Sys.Data.Recordset oRecordSet;

            bool bNewTransfer = false;

            //Sysdatensatz laden
            if (!SysLocks.gbSetSysLock(oClientInfo, Sys.Main.PublicEnums.wfEnumSysLockTypes.wfSysLockTypeExclusive, "TransferAccounting", Convert.ToString(lTransferID), ref sErrorMessage))
            {
                // Unlike gbTransferItem, a lock failure ends the call at once.
                oClientInfo.oErrors.bAdd(0, sErrorMessage);
                return false;
            }

            //BatchItemID holen
            sWhere = "TransferID=" + lTransferID + " AND TransferStatus=1";

            //Wenn der Satz mehrfach übergeben wurde, kann nur der gesamte Batch storniert werden.
            int lBatchItemCount = DataMethods.glGetDBCount(oClientInfo, "tdTransferAccountingBatchItems", sWhere);
            // With no active batch item, the record is just reset to 0 and the call counts as a
            // success.
            if (lBatchItemCount == 0)
            {
                //Undo ist erfolgt, trotdem auf 0 setzen
                DataMethods2.glDBUpdate(oClientInfo, "tdTransferAccounting", "TransferStatus=0", "TransferID=" + lTransferID);
                SysLocks.gReleaseSysLock(oClientInfo, "TransferAccounting", Convert.ToString(lTransferID));
                return true;
            }
            else if (lBatchItemCount > 1)
            {
                //Undo  nur für gesamten Batch möglich
                oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Löschen: Diese Buchung wurde an mehrere Anwendungen übergeben"), "");
                SysLocks.gReleaseSysLock(oClientInfo, "TransferAccounting", Convert.ToString(lTransferID));
                return false;
            }

            //Satz mit Übergabeinfo lesen
            oRecordSet = DataMethods.grsGetDBRecordset(oClientInfo, "BatchItemID,TargetApp", "tdTransferAccountingBatchItems", sWhere);
            // Exactly one row matches at this point, so the current row is the item to undo.
            lBatchItemID = oRecordSet.get_Fields("BatchItemID").lValue;
            // When nonzero, the stored TargetApp makes moGetInterface below open the application
            // the item was sent to instead of reading the division setting.
            lTargetApp = oRecordSet.get_Fields("Targetapp").lValue;
            oRecordSet.Close();

            //Wenn zuvor kein Interface übergeben wurde, hier eines öffnen und einen Transfer starten
            if (oInterface == null)
            {
                // The division comes from the record itself. Unlike gbTransferItem, there is no
                // fallback to the client's division.
                int lDivisionNr = DataMethods.glGetDBValue(oClientInfo, "DivisionNr", "tdTransferAccounting", sWhere);

                oInterface = moGetInterface(oClientInfo, lDivisionNr, ref lTargetApp);

                if (oInterface == null)
                {
                    //Fehler in Transfer Mgr
                    SysLocks.gReleaseSysLock(oClientInfo, "TransferAccounting", Convert.ToString(lTransferID));
                    oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Löschen: Applikation konnte nicht geöffnet werden"), "");
                    return false;
                }

                //Transfer eröffnen
                oTransfer = oInterface.goInitTransfer(oClientInfo, lDivisionNr);

                if (oTransfer == null)
                {
                    SysLocks.gReleaseSysLock(oClientInfo, "TransferAccounting", Convert.ToString(lTransferID));
                    return false;
                }

                bNewTransfer = true;
            }

            //Undo aufrufen
            bResult = oInterface.gbUndoProcess(oClientInfo, oTransfer, lBatchItemID);

            //Status des Batchitem und Übergabesatzes anpassen
            if (bResult)
            {
                // Statuses change only when the interface undo succeeded; on failure both rows
                // stay as they were.
                DataMethods2.glDBUpdate(oClientInfo, "tdTransferAccounting", "TransferStatus=0", "TransferID=" + lTransferID);
                DataMethods2.glDBUpdate(oClientInfo, "tdTransferAccountingBatchItems", "TransferStatus=3", "BatchItemID=" + lBatchItemID);
            }

            //wenn neu eröffnet wurde, Transfer wieder schließen
            if (bNewTransfer)
                oInterface.gCloseTransfer(oClientInfo, oTransfer);

            //Sperre aufheben
            SysLocks.gReleaseSysLock(oClientInfo, "TransferAccounting", Convert.ToString(lTransferID));

            return bResult;
        }

        /// <summary>
        /// Undoes a semicolon-separated list of TransferIDs one by one and returns true only when
        /// every item succeeded.
        /// </summary>
        public static bool gbUndoTransferItems(dorrador.Sys.Data.ClientInfo oClientInfo, string sTransferIDs)
        {
            // Loescht alle gegebenen TransferIDs, falls Einzellöschung moeglich
            string sWhere;
            string[] vntItems;
            int i, lTargetAppCnt, lDivisionNrCount;
            AccInterface oInterface = null;
            object oTransfer = null;

            // Each entry is converted to an integer before it goes into the IN list.
            var lIDs = new System.Collections.Generic.List<string>();
            foreach (string sItem in StringFunctions.Split(sTransferIDs, ";"))
                lIDs.Add(DataTypeFunctions.glCInt(sItem).ToString());

            sWhere = "TransferStatus=1 AND TransferID IN(" + string.Join(",", lIDs) + ")";

            // Counts the distinct target applications and divisions among the listed records still
            // at status 1.
            lTargetAppCnt = DataMethods.glGetDBCount(oClientInfo, "tdTransferAccountingBatchItems", sWhere, "DISTINCT TargetApp");
            lDivisionNrCount = DataMethods.glGetDBCount(oClientInfo, "tdTransferAccounting", sWhere, "DISTINCT DivisionNr");

            //Sollte nur die gleiche Applikation und Division datensaetze enthalten
            //so nutzen wird ein geuebergebenes Interface und Transfer

            if (lTargetAppCnt == 1 && lDivisionNrCount == 1)
            {
                // Only when all those records share one application and one division is a single
                // interface and transfer opened and shared. Otherwise null is passed on, and each
                // gbUndoTransferItem call opens its own.
                int lTargetApp = DataMethods.glGetDBValue(oClientInfo, "TargetApp", "tdTransferAccountingBatchItems", sWhere);
                int lDivisionNr = DataMethods.glGetDBValue(oClientInfo, "DivisionNr", "tdTransferAccounting", sWhere);
                oInterface = moGetInterface(oClientInfo, lDivisionNr, ref lTargetApp);

                if (oInterface == null)
                {
                    oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Löschen: Applikation konnte nicht geöffnet werden"), "");
                    return false;
                }

                //Transfer eröffnen
                oTransfer = oInterface.goInitTransfer(oClientInfo, lDivisionNr);

                if (oTransfer == null)
                    return false;
            }

            //Einzelne Löschung der markierten Übergabesätze
            vntItems = StringFunctions.Split(sTransferIDs, ";");

            bool bResult = true;
            // The &= lets the loop continue after a failure, so every listed ID is attempted.
            for (i = 0; i <= BasicFunctions.UBound(vntItems); i++)
                bResult &= gbUndoTransferItem(oClientInfo, DataTypeFunctions.glCInt(vntItems[i]), oInterface, oTransfer);

            // Only the shared transfer opened here is closed; transfers opened per item are closed
            // by gbUndoTransferItem.
            if(oTransfer!=null)
                oInterface.gCloseTransfer(oClientInfo, oTransfer);            

            return bResult;
        }

        //gibt das aktuelle Interface zurueck
        public static AccInterface goGetInterface(dorrador.Sys.Data.ClientInfo oClientInfo, int lDivisionNr = -1)
        {
            // Target application 0 makes the lookup read it from the division settings.
            return goGetInterface(oClientInfo, lDivisionNr, 0);
        }

        /// <summary>
        /// Returns a new interface for the division (-1 means the client's division) and the given
        /// application, or null with an error added. No transfer is opened.
        /// </summary>
        public static AccInterface goGetInterface(dorrador.Sys.Data.ClientInfo oClientInfo, int lDivisionNr, int lTargetApp)
        {
            if (lDivisionNr == -1)
                lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;

            var oInterface = moGetInterface(oClientInfo, lDivisionNr, ref lTargetApp);
            return oInterface;
        }

        //prueft ob die angegebene (Buchungs-) Transaktion uebertragbar ist
        public static bool gbCheckTransferItemType(dorrador.Sys.Data.ClientInfo oClientInfo, int lItemType)
        {
            // Asks the interface for its semicolon-separated list of transferable item types and
            // looks for lItemType in it. Both sides are wrapped in semicolons so only whole
            // entries match: with the list 15;20 and item type 5, the search text ;15;20; does not
            // contain ;5;.
            AccInterface oInterface;
            int lTargetApp = 0;
            string sTransferTypes = "";

            //Interface holen
            oInterface = moGetInterface(oClientInfo, oClientInfo.oClientProperties.lDivisionNr, ref lTargetApp);

            if (oInterface == null)
                oClientInfo.oErrors.bAdd(0, Sys.Main.Dictionary.gsTranslate(oClientInfo, "Interner Fehler beim Prüfen: Applikation konnte nicht geöffnet werden"), "");
            else
            {
                oInterface.gbCheckTransferTypes(oClientInfo, ref sTransferTypes);
                if (StringFunctions.InStr(1, ";" + sTransferTypes + ";", ";" + lItemType + ";") > 0)
                    return true;
            }
            // Also false when the interface could not be created.
            return false;
        }

        //Erstellt das Object für das Schnittstellen-Interface;
        //lTargetApp beinhaltet die ID der Schnittstelle
        internal static AccInterface moGetInterface(dorrador.Sys.Data.ClientInfo oClientInfo, int lDivisionNr, ref int lTargetApp)
        {
            // Resolves lTargetApp (from the settings when it is 0, writing it back to the caller),
            // reads the registered component name for it, builds the assembly and class names and
            // creates the object. Each failing step adds an error and returns null.
            AccInterface oInterface = null;

            //Objektklasse ermitteln
            if (lTargetApp == 0)
            {
                //Wenn keine Zielapplikation angegeben, aus der Einstellung auslesen
                lTargetApp = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='Application' AND DivisionNr=" + lDivisionNr);

                // A missing setting reads as 0 and stops here.
                if (lTargetApp == 0)
                {
                    oClientInfo.oErrors.bAdd(0, StringFunctions.Replace(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Keine Fibu-Applikation für Betriebsstätte $1 in der Übergabe-Konfiguration festgelegt"), "$1", lDivisionNr));
                    return null;
                }
            }
            var sClass = DataMethods.gsGetDBValue(oClientInfo, "AppComponent", "tdTransferAccountingApps", "AppID=" + lTargetApp);
            if (sClass.bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(0, StringFunctions.Replace(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Die Fibu-Applikation '$1' ist nicht registriert"), "$1", lTargetApp));
                return null;
            }

            // The class name is built from the registered component name; for component "X" the
            // class is "dorrador.TalsaLor.OpenItems.TransferAccounting.X.AccInterface" in
            // "wfTransferAccountingX".
            string sClass2 = "dorrador.TalsaLor.OpenItems.TransferAccounting." + sClass + ".AccInterface";
            sClass = "wfTransferAccounting" + sClass;

            //Event auslösen bevor das Object angelegt wird
            var oDynData = new DynamicObject();
            oDynData.set_Prop("TargetApp", lTargetApp);
            oDynData.set_Prop("Class", sClass2);
            oDynData.set_Prop("App", sClass);
            // GetInterface handlers may replace Class and App to load a different component for
            // the same application.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "TransferAccounting", "GetInterface", "", oDynData);
            sClass2 = oDynData.get_sProp("Class");
            sClass = oDynData.get_sProp("App");

            //Objekt erzeugen
            try
            {
                // Any exception from creation or from the cast is swallowed; the null check below
                // reports it.
                oInterface = (AccInterface)dorrador.Sys.Tools.BasicFunctions.CreateObject(sClass, sClass2);
            }
            catch { }

            if (oInterface == null)
            {
                oClientInfo.oErrors.bAdd(0, StringFunctions.Replace(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Interner Fehler bei Fibu-Übergabe: Schnittstelle '$1' konnte nicht geöffnet werden"), "$1", sClass));
                return null;
            }

            return oInterface;
        }

        //Interface mit Version² holen. Erst wenn Ausfuehrung dann Fehlermeldung
        internal static AccInterface2 moGetInterface2(dorrador.Sys.Data.ClientInfo oClientInfo, int lDivisionNr, ref int lTargetApp)
        {
            // Same steps as moGetInterface but for AccInterface2, and lTargetApp is read from the
            // division setting whatever the caller passed. An object that does not implement
            // AccInterface2 fails the cast, which leads to the not-supported error below.
            AccInterface2 oInterface = null;

            //Objektklasse ermitteln
            lTargetApp = DataMethods.glGetDBValue(oClientInfo, "SettingValue", "tdTransferAccountingSettings", "Setting='Application' AND DivisionNr=" + lDivisionNr);

            if (lTargetApp == 0)
            {
                oClientInfo.oErrors.bAdd(0, StringFunctions.Replace(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Keine Fibu-Applikation für Betriebsstätte $1 in der Übergabe-Konfiguration festgelegt"), "$1", lDivisionNr));
                return null;
            }

            var sClass = DataMethods.gsGetDBValue(oClientInfo, "AppComponent", "tdTransferAccountingApps", "AppID=" + lTargetApp);
            if (sClass.bIsNullOrEmpty())
            {
                oClientInfo.oErrors.bAdd(0, StringFunctions.Replace(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Die Fibu-Applikation '$1' ist nicht registriert"), "$1", lTargetApp));
                return null;
            }

            string sClass2 = "dorrador.TalsaLor.OpenItems.TransferAccounting." + sClass + ".AccInterface";
            sClass = "wfTransferAccounting" + sClass;

            //Event auslösen bevor das Object angelegt wird
            var oDynData = new DynamicObject();
            oDynData.set_Prop("TargetApp", lTargetApp);
            oDynData.set_Prop("Class", sClass2);
            oDynData.set_Prop("App", sClass);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "TransferAccounting", "GetInterface", "", oDynData);
            sClass2 = oDynData.get_sProp("Class");
            sClass = oDynData.get_sProp("App");

            //Objekt erzeugen
            try
            {
                oInterface = (AccInterface2)dorrador.Sys.Tools.BasicFunctions.CreateObject(sClass, sClass2);
            }
            catch { }

            if (oInterface == null)
            {
                oClientInfo.oErrors.bAdd(0, StringFunctions.Replace(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Diese Methode wird von der Schnittstelle '$1' nicht unterstützt"), "$1", sClass));
                return null;
            }

            return oInterface;
        }
    }
}
