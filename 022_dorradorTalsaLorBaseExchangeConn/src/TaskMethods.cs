/*
 * Keeps the owner's tasks in the local task table in step with an Exchange tasks folder through
 * EWS, in three separate passes. gSyncLocalItems pushes recently created or changed local tasks to
 * Exchange. gSyncRemoteItems pulls folder changes in batches using a stored SyncState.
 * gDeleteLocalPendingItems removes Exchange items that gbMarkForDeleting queued after local
 * deletions. Every pass uses the connection ID, owner, service and folder set in the constructor.
 * They share three tables: TdExchangeRecordItems maps local TaskIDs to Exchange item ids,
 * TdExchangeConnections holds SyncState and LastSyncDate, and TdExchangePendingDeletes queues
 * remote deletions.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using Microsoft.Exchange.WebServices.Data;
using dorrador.TalsaLor.Base.General;
using Task = Microsoft.Exchange.WebServices.Data.Task;
using LocalTask = dorrador.TalsaLor.Base.General.Task;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
    /// <summary>
    /// Methoden zur Synchronisation der Tasks mit dem Exchange-Server
    /// </summary>
    public class TaskMethods : SyncMethods
    {
        /// <summary>
        /// Initialisiert die globalen Variablen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="msOwner"></param>
        /// <param name="bLogInfo"></param>
        /// <param name="oExchangeService"></param>
        /// <param name="sExchangeFolderID"></param>
        /// <param name="lConnectionID"></param>
        /// <param name="oEWSVersion"></param>
        public TaskMethods(ClientInfo oClientInfo, string msOwner, bool bLogInfo, ExchangeService oExchangeService, string sExchangeFolderID, Int32 lConnectionID, ExchangeVersion oEWSVersion)
            : base()
        {
            // Stores the arguments in the inherited fields that every sync pass below reads. The
            // tasks folder is resolved once here from sExchangeFolderID, so a later change to the
            // connection's folder needs a new instance.
            mlFolder = WellKnownFolderName.Tasks;
            moClientInfo = oClientInfo;
            mbLogInfo = bLogInfo;
            this.msOwner = msOwner;
            moExchangeService = oExchangeService;
            mlConnectionID = lConnectionID;
            moEWSVersion = oEWSVersion;
            moFolder = goGetConnectionFolder(oClientInfo, sExchangeFolderID);
        }

        /// <summary>
        /// Synchronisiert lokale geänderte Tasks zum Exchange-Server
        /// </summary>
        public override void gSyncLocalItems()
        {
            try
            {
                // Lokale geänderte Aufgaben ermitteln
                string sWhere = "ResourcePlanningID IS NULL AND UserName=" + msOwner.gs2Sql();
                // A task qualifies if it was created or changed since its own mapping row was last
                // synced. If it has never been synced (eri.LastSyncDate is NULL), it qualifies
                // only when its TaskDate falls within the last month, so old tasks are not pushed
                // on the first run.
                sWhere = DataTools.gsClauseAnd(sWhere, "(CreationDate>=eri.LastSyncDate " +
                    " OR ChangeDate>=eri.LastSyncDate OR (eri.LastSyncDate IS NULL AND TaskDate>DATEADD(m,-1,getdate())))");

                // The LEFT JOIN is limited to this connection and the Tasks entity. Mapping rows
                // of other connections therefore do not affect the date tests in sWhere.
                Recordset rsTask = DataMethods.grsGetDBRecordset(moClientInfo,
                    "TaskID", " tsTasks t LEFT JOIN TdExchangeRecordItems eri ON t.TaskID=eri.RecordID"
                    + " AND eri.ExchangeConnectionID=" + mlConnectionID.ToString()
                    + " AND eri.EntityID=" + ((int)wfEnumEntities.Tasks).ToString(), sWhere, "", "", wfEnumDataSources.wfDataSourceSystem);
                if (rsTask.RecordCount > 0)
                {
                    // Becomes true as soon as one task syncs. Example: three tasks where one fails
                    // and two succeed reset the error counter; only a run where every task fails
                    // raises it.
                    bool bSyncOK = false;
                    while (!rsTask.EOF)
                    {
                        // Each task's own errors are caught inside mbSyncLocalItem and reported as
                        // false, so one bad task does not stop the loop. The exception is HTTP
                        // 401, which is rethrown and ends the whole pass in the catch below.
                        if (mbSyncLocalItem(moClientInfo, mlConnectionID, msOwner, moExchangeService, oFolder, rsTask.get_Item("TaskID").lValue))
                            bSyncOK = true;

                        rsTask.MoveNext();
                    }


                    // Bei Fehler den Fehlerzähler en-/erhöhen
                    if (bSyncOK)
                        ExchangeMethods.mEmptyErrorCount(moClientInfo, mlConnectionID);
                    else
                        ExchangeMethods.mIncreaseErrorCount(moClientInfo, mlConnectionID);

                }

                // Synchronisationsdatum setzen
                DataMethods2.glDBUpdate(moClientInfo, "TdExchangeConnections", "LastSyncDate=" + DataTools.gsDateTime2Sql(DateTime.Now),
                    "ExchangeConnectionID=" + mlConnectionID.ToString());
            }
            catch (Exception Err)
            {
                // With the option at -1, an HTTP 401 from the server (the inner WebException of
                // the EWS error) deactivates the connection. Any other failure only raises the
                // error counter. Either way LastSyncDate stays unchanged, so the same tasks are
                // selected again next time.
                if (mlSetInaktivOption == -1)
                {
                    System.Net.WebException oWebEx = Err.InnerException as System.Net.WebException;
                    if (oWebEx != null)
                    {
                        System.Net.HttpWebResponse oResponse = oWebEx.Response as System.Net.HttpWebResponse;
                        if (oResponse != null)
                        {
                            if (oResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                ExchangeMethods.mSetInActive(moClientInfo, mlConnectionID);
                            }
                        }
                    }
                }
                ExchangeMethods.mIncreaseErrorCount(moClientInfo, mlConnectionID);
                if (mbLogInfo)
                    moClientInfo.LogSysEvent("Exchange Task gSyncLocalItems: ConnectionID:" + mlConnectionID.ToString() + " / " + Err.Message + " StackTrace: " + Err.StackTrace);
            }
        }


        /// <summary>
        /// Pushes one local task to Exchange and returns false on failure, logging it when
        /// mbLogInfo is set. An existing Exchange item is overwritten unless Exchange changed it
        /// later than the local record. A missing or vanished item is created anew and its new id
        /// is stored in the mapping.
        /// </summary>
        private bool mbSyncLocalItem(ClientInfo oClientInfo, Int32 lConnectionID, string sCreatorName, ExchangeService oExchangeService, FolderId oTaskFolderID, Int32 lTaskID)
        {
            try
            {
                // TaskText is cast to nvarchar(4000), so a longer text is cut at 4000 characters
                // in the Exchange body.
                Recordset rsTask = DataMethods.grsGetDBRecordset(oClientInfo,
                    "ExchangeItemID,TaskID,TaskDesc,cast(TaskText as nvarchar(4000)) as TaskText,TaskDueDate,TaskDate,TaskDone," + StringFunctions.vbCrLf()
                        + "ReminderDate,TaskLocation,Importance,TaskCycle,t.IsPrivate,TaskState,PercentComplete,t.CreationDate,t.ChangeDate",
                    " tsTasks t  LEFT JOIN TdExchangeRecordItems eri ON"
                        + "     t.TaskID=eri.RecordID AND eri.ExchangeConnectionID=" + lConnectionID.ToString()
                        + "    AND eri.EntityID=" + ((int)wfEnumEntities.Tasks).ToString(),
                        " TaskID=" + lTaskID.ToString(), "", "", wfEnumDataSources.wfDataSourceSystem);

                while (!rsTask.EOF)
                {
                    Boolean bIsNewTask = false;
                    Task oExchangeTask;

                    // An empty ExchangeItemID means the LEFT JOIN found no mapping for this
                    // connection, so the task has no Exchange counterpart yet.
                    if (rsTask.get_Item("ExchangeItemID").sValue.Length > 0)
                    {
                        SearchFilter sf = new SearchFilter.IsEqualTo(ItemSchema.Id, rsTask.get_Item("ExchangeItemID").sValue);
                        // Looks up the item by its id inside the connection's folder and uses the
                        // first hit. An item moved out of this folder counts as not found and is
                        // recreated.
                        FindItemsResults<Item> findResults = oExchangeService.FindItems(oTaskFolderID, sf, new ItemView(10));
                        if (findResults.TotalCount > 0)
                        {
                            oExchangeTask = (Task)findResults.Items[0];
                            oExchangeTask.Load();

                            // Nur aktualisieren, wenn nicht selbst als letztes geändert
                            if (rsTask.get_Item("ChangeDate").dtValue < oExchangeTask.LastModifiedTime)
                            {
                                // Exchange holds the newer version, so local values are not pushed
                                // and only the mapping's sync time is refreshed. Example: a local
                                // change at 10:00 and an Exchange edit at 10:05 skip the push;
                                // gSyncRemoteItems then brings the Exchange version back.
                                ExchangeMethods.gUpdateExchangeItem(oClientInfo, lConnectionID, wfEnumEntities.Tasks,
                                    lTaskID, oExchangeTask.Id.UniqueId, DateTime.Now);
                                rsTask.MoveNext();
                                continue;
                            }
                        }
                        else
                        {
                            // The mapped item no longer exists in the folder, so a fresh item is
                            // created. Saving it below records the new id, replacing the mapping
                            // to the old one.
                            oExchangeTask = new Task(oExchangeService);
                            bIsNewTask = true;
                        }
                    }
                    else
                    {
                        oExchangeTask = new Task(oExchangeService);
                        bIsNewTask = true;
                    }
                    DateTime dtTaskDate = rsTask.get_Item("TaskDate").dtValue;
                    DateTime dtDueDate = rsTask.get_Item("TaskDueDate").dtValue;

                    oExchangeTask.StartDate = dtTaskDate;
                    oExchangeTask.DueDate = dtDueDate;
                    oExchangeTask.Subject = rsTask.get_Item("TaskDesc").sValue;
                    oExchangeTask.Body = new MessageBody();
                    oExchangeTask.Body.Text = rsTask.get_Item("TaskText").sValue;
                    oExchangeTask.Body.BodyType = BodyType.Text;
                    // PercentComplete is read as a currency value and converted to the double that
                    // EWS expects.
                    oExchangeTask.PercentComplete = (double)rsTask.get_Item("PercentComplete").cValue;
                    // Local states 0, 1 and 2 map to NotStarted, InProgress and Completed. Any
                    // other value leaves the status of a loaded item unchanged, and leaves a new
                    // item at its EWS default.
                    switch (rsTask.get_Item("TaskState").lValue)
                    {
                        case 0: // offen
                            oExchangeTask.Status = TaskStatus.NotStarted;
                            break;

                        case 1: // läuft
                            oExchangeTask.Status = TaskStatus.InProgress;
                            break;

                        case 2: // erledigt
                            oExchangeTask.Status = TaskStatus.Completed;
                            break;
                    }
                    // The TaskDone flag overrides TaskState. A task marked done with state 0 still
                    // becomes Completed.
                    if (rsTask.get_Item("TaskDone").bValue)
                        oExchangeTask.Status = TaskStatus.Completed;

                    // Local 1 is Low and 2 is High; 0 and any other value become Normal.
                    // glSaveRemoteTaskToLocal uses the reverse mapping, so Normal comes back as 0.
                    switch (rsTask.get_Item("Importance").lValue)
                    {
                        case 1:
                            oExchangeTask.Importance = Importance.Low;
                            break;

                        case 2:
                            oExchangeTask.Importance = Importance.High;
                            break;

                        default:
                            oExchangeTask.Importance = Importance.Normal;
                            break;
                    }

                    if (rsTask.get_Item("IsPrivate").bValue)
                        oExchangeTask.Sensitivity = Sensitivity.Private;
                    else
                        oExchangeTask.Sensitivity = Sensitivity.Normal;


                    // A reminder is sent only if one is stored and it lies no more than two days
                    // in the past. Example: a reminder three days old is not set. A cleared local
                    // reminder does not clear one already set on an existing Exchange item.
                    if (rsTask.get_Item("ReminderDate").sValue.Length > 0 
                          &&  rsTask.get_Item("ReminderDate").dtValue>=DateTime.Now.AddDays(-2)
                        )
                    {
                            oExchangeTask.ReminderDueBy = rsTask.get_Item("ReminderDate").dtValue;
                            oExchangeTask.IsReminderSet = true;
                    }

                    // Only new items need the mapping written, because Save assigns the id.
                    // Existing items keep their id and are overwritten with AlwaysOverwrite, so
                    // any concurrent Exchange edit is replaced.
                    if (bIsNewTask)
                    {
                        oExchangeTask.Save(oTaskFolderID);
                        ExchangeMethods.gUpdateExchangeItem(oClientInfo, lConnectionID, wfEnumEntities.Tasks,
                            lTaskID, oExchangeTask.Id.UniqueId, DateTime.Now);
                    }
                    else
                        oExchangeTask.Update(ConflictResolutionMode.AlwaysOverwrite);

                    rsTask.MoveNext();
                }
                // Also reached when the row loop had nothing to do, for example when Exchange held
                // the newer version.
                return (true);
            }
            catch (Exception Err)
            { 
                // A 401 is rethrown so that gSyncLocalItems can deactivate the connection instead
                // of counting it as a per-task failure.
                if (Err.InnerException is System.Net.WebException)
                {
                    System.Net.WebException oWebEx = (System.Net.WebException)Err.InnerException;
                    if (oWebEx.Response is System.Net.HttpWebResponse)
                    {
                        System.Net.HttpStatusCode oStatusCode = ((System.Net.HttpWebResponse)oWebEx.Response).StatusCode;
                        if (oStatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            throw;
                        }
                    }
                }

                if (mbLogInfo)
                    oClientInfo.LogSysEvent("Exchange Task gSyncLocalItems: ConnectionID:" + lConnectionID.ToString() + " / " + Err.Message + " StackTrace: " + Err.StackTrace);
                return (false);
            }
        }

        /// <summary>
        /// Pulls changes from the Exchange folder into local tasks, ten changes per SyncFolderItems
        /// call. The SyncState is saved to TdExchangeConnections after each clean batch. A batch
        /// that leaves errors in oErrors is not committed, so the next run fetches the same changes
        /// again.
        /// </summary>
        public override void gSyncRemoteItems()
        {
             
            try
            {
                // Nothing is synced when the folder could not be resolved in the constructor.
                if (oFolder != null)
                {
                    Int32 lSyncCount = 0;

                    string sWhere = "ExchangeConnectionID=" + mlConnectionID.ToString();
                    string sSyncState = DataMethods.gsGetDBValue(moClientInfo, "SyncState", "TdExchangeConnections", sWhere);
                    bool bMoreChanges = false;

                    #region Falls SyncState ist leer, dann alle Items synchronisieren ohne sie zu holen und einzutragen
                    // With no stored SyncState, every existing item would arrive as a new change.
                    // The first block pages through the whole folder with ids only and keeps just
                    // the final SyncState, so only later changes are imported.
                    if (sSyncState.bIsNullOrEmpty())
                    {
                        // When TransferPreviousItems is set, the skip is bypassed. The second loop
                        // then starts with an empty state and imports every existing item of the
                        // folder.
                        bool bIsTransferPreviousItems =  DataMethods.gbGetDBValue(moClientInfo, "TransferPreviousItems", 
                            "TdExchangeConnections", sWhere);

                        // nur synchronisieren, falls vergangene Termine ausgeschlossen sind = Standardfall
                        if (!bIsTransferPreviousItems)
                        {
                            do
                            {
                                ChangeCollection<ItemChange> oRemoteItems =
                              moExchangeService.SyncFolderItems(oFolder, PropertySet.IdOnly, null, 10, SyncFolderItemsScope.NormalItems, sSyncState);

                                // Each page's SyncState must be passed to the next call. The last
                                // one marks the point from which the second loop continues.
                                sSyncState = oRemoteItems.SyncState;
                                bMoreChanges = oRemoteItems.MoreChangesAvailable;
                            } while (bMoreChanges);

                            // Sync-State speichern
                            DataMethods2.glDBUpdate(moClientInfo, "TdExchangeConnections", "SyncState=" + sSyncState.gsStr2Sql(), sWhere);
                        }
                    }
                    #endregion

                    #region Falls SyncState nicht leer ist, dann die letzte Synchronisation weitermachen
                    // Each pass reads the state back from the database, where the previous clean
                    // batch stored it.
                    bMoreChanges = false;
                    do
                    {
                        sSyncState = DataMethods.gsGetDBValue(moClientInfo, "SyncState", "TdExchangeConnections", sWhere);

                        // Only ids, the creation time and the modification time are fetched at
                        // first. Full properties are loaded in one call for the Task items of the
                        // batch.
                        PropertySet oItemPropertySet = new PropertySet(BasePropertySet.IdOnly, ItemSchema.DateTimeCreated, ItemSchema.LastModifiedTime);
                        ChangeCollection<ItemChange> oRemoteItems = moExchangeService.SyncFolderItems(oFolder, oItemPropertySet, null, 10, 
                            SyncFolderItemsScope.NormalItems, sSyncState);

                        sSyncState = oRemoteItems.SyncState;

                        if (oRemoteItems.Count > 0)
                        {
                            List<Item> oItems = new List<Item>();
                            // pendingDeletes holds deletions this program requested through
                            // gbMarkForDeleting; they are not mirrored back to local tasks.
                            // remainingDeletes holds non-task items that must be skipped in the
                            // second pass.
                            HashSet<string> pendingDeletes = new HashSet<string>(); // Eigene Löschanforderungen
                            HashSet<string> remainingDeletes = new HashSet<string>(); // Geänderte Items, die keine Tasks sind

                            foreach (ItemChange oChangeItem in oRemoteItems)
                            {
                                // Alle von mir angeforderten Löschanforderungen
                                if (oChangeItem.ChangeType == ChangeType.Delete)
                                {
                                    // The id comparison uses a case-sensitive collation, so ids
                                    // differing only in letter case are not matched.
                                    if (DataMethods.gbDBExists(moClientInfo, "PendingDeleteItemID", "TdExchangePendingDeletes",
                                        "DeletedExchangeItemID=" + oChangeItem.ItemId.UniqueId.gsStr2Sql() + " COLLATE Latin1_General_CS_AS "
                                            + " AND Entity='Task' AND ExchangeConnectionID=" + mlConnectionID.ToString()))
                                    {
                                        pendingDeletes.Add(oChangeItem.ItemId.UniqueId);
                                    }
                                }
                                // Items zum Nachladen sammeln
                                else if (oChangeItem.Item != null)
                                {
                                    // Non-task items in the folder are logged and ignored, and no
                                    // local task is changed or deleted for them.
                                    if (oChangeItem.Item.GetType() != typeof(Task))
                                    {
                                        // Keine Datenlöschung beim inkorrekten Typ
                                        remainingDeletes.Add(oChangeItem.ItemId.UniqueId);
                                        if (mbLogInfo)
                                            moClientInfo.LogSysEvent("nicht von Task-Type : " + oChangeItem.Item.GetType().ToString());
                                        continue;
                                    }

                                    oItems.Add(oChangeItem.Item);
                                }
                            }

                            // Batch Folders store:
                            if (oItems.Count > 0)
                            {
                                // Subject and first-class properties are loaded for the batch, and
                                // TextBody is added only when the service version is Exchange2013.
                                // msGetBodyText later reads the body from the loaded item.
                                oItemPropertySet = new PropertySet(BasePropertySet.FirstClassProperties, ItemSchema.Subject);
                                if (moEWSVersion == ExchangeVersion.Exchange2013)
                                {
                                    oItemPropertySet.Add(ItemSchema.TextBody);
                                }

                                // One batched request loads the properties in place into the Item
                                // objects held by the change collection. The second loop therefore
                                // sees full tasks through oChangeItem.Item.
                                moExchangeService.LoadPropertiesForItems(oItems, oItemPropertySet);
                            }

                            // Now process the items
                            foreach (ItemChange oChangeItem in oRemoteItems)
                            {
                                if (remainingDeletes.Contains(oChangeItem.ItemId.UniqueId))
                                    continue;

                                if (pendingDeletes.Contains(oChangeItem.ItemId.UniqueId))   // Delete wurde im Laufe der Schleife immer noch nicht geupdated.
                                    continue; // pedingDelete ist nur nötig falls doch kein Delete vom changeType kommt.
                                // A deletion made in Exchange removes the matching local task of
                                // the owner. Updates and creations go through
                                // glSaveRemoteTaskToLocal, which applies the newer-wins check.
                                if (oChangeItem.ChangeType == ChangeType.Delete) // delete handling
                                    gbDeleteRemoteTaskInLocal(moClientInfo, mlConnectionID, oChangeItem.ItemId.UniqueId, msOwner);
                                else if (oChangeItem.Item != null) // Update handling
                                    glSaveRemoteTaskToLocal(moClientInfo, mlConnectionID, msOwner, (Task)oChangeItem.Item);
                            }
                        }

                        // glSaveRemoteTaskToLocal reports failures only through oErrors, so the
                        // error text decides whether the batch is committed. Example: one failed
                        // save among ten changes leaves the SyncState unsaved, and the whole batch
                        // is fetched again next run.
                        if (moClientInfo.oErrors.sErrText().Length == 0)
                        {
                            // Sync-State speichern
                            DataMethods2.glDBUpdate(moClientInfo, "TdExchangeConnections", "SyncState=" + oRemoteItems.SyncState.gsStr2Sql(), sWhere);
                            lSyncCount++;

                        }
                        else	// bei Fehlern Bearbeitung beenden
                        {
                            // The errors are logged and cleared so they do not carry over. The
                            // loop then stops without saving the state, and the error counter is
                            // raised.
                            if (mbLogInfo)
                                moClientInfo.LogSysEvent("SyncRemoteItems: " + moClientInfo.oErrors.sErrText());
                            moClientInfo.oErrors.bClear();
                            ExchangeMethods.mIncreaseErrorCount(moClientInfo, mlConnectionID);
                            break;
                        }

                        // Uses the flag of the batch just processed; reaching here means its state
                        // was saved.
                        bMoreChanges = oRemoteItems.MoreChangesAvailable;
                    } while (bMoreChanges);
                    #endregion

                    // At least one committed batch resets the error counter, even if a later batch
                    // failed and raised it above.
                    if (lSyncCount > 0)
                        ExchangeMethods.mEmptyErrorCount(moClientInfo, mlConnectionID);
                }
            }
            catch (Exception Err)
            {
                // Same 401 handling as in gSyncLocalItems: the connection is deactivated only when
                // the option is -1, and the error counter is always raised.
                if (mlSetInaktivOption == -1)
                {
                    System.Net.WebException oWebEx = Err.InnerException as System.Net.WebException;
                    if (oWebEx != null)
                    {
                        System.Net.HttpWebResponse oResponse = oWebEx.Response as System.Net.HttpWebResponse;
                        if (oResponse != null)
                        {
                            if (oResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                ExchangeMethods.mSetInActive(moClientInfo, mlConnectionID);
                            }
                        }
                    }
                }
                ExchangeMethods.mIncreaseErrorCount(moClientInfo, mlConnectionID);
                if (mbLogInfo)
                    moClientInfo.LogSysEvent("gSyncRemoteItems Task ConnectionID:" + mlConnectionID.ToString() + " / " + Err.Message + " StackTrace:" + Err.StackTrace);
            }

        }

        /// <summary>
        /// Stellt den Ordner für Tasks zur Verfügung
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oExchangeService"></param>
        /// <param name="sCalendarExchangeFolderID"></param>
        /// <returns></returns>
        public FolderId goGetConnectionTaskFolder(ClientInfo oClientInfo, ExchangeService oExchangeService, string sCalendarExchangeFolderID)
        {
            // Returns the well-known Tasks folder for an empty id string. It returns null when the
            // given id cannot be turned into a FolderId.
            FolderId oCalendarExchangeFolderID = null;
            if (sCalendarExchangeFolderID.Length > 0)
            {
                try
                {
                    oCalendarExchangeFolderID = new FolderId(sCalendarExchangeFolderID);
                }
                catch { oCalendarExchangeFolderID = null; }
            }
            else
                oCalendarExchangeFolderID = new FolderId(WellKnownFolderName.Tasks);

            return oCalendarExchangeFolderID;
        }

        /// <summary>
        /// Löscht den lokalen Task zu einem Exchange-Task
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lConnectionID"></param>
        /// <param name="sItemID"></param>
        /// <returns></returns>
        public static Boolean gbDeleteRemoteTaskInLocal(ClientInfo oClientInfo, Int32 lConnectionID, string sItemID)
        {
            // Resolves the connection's owner so that the overload below only deletes a task
            // belonging to that user.
            string sUserName = DataMethods.gsGetDBValuePQ(oClientInfo, "OwnerUserInitial", "TdExchangeConnections",
                "ExchangeConnectionID=@ConnectionID", new QueryParams("ConnectionID", lConnectionID));
            return gbDeleteRemoteTaskInLocal(oClientInfo, lConnectionID, sItemID, sUserName);
        }

        /// <summary>
        /// Löscht den lokalen Task zu einem Exchange-Task
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lConnectionID"></param>
        /// <param name="sItemID"></param>
        /// <returns></returns>
        public static Boolean gbDeleteRemoteTaskInLocal(ClientInfo oClientInfo, Int32 lConnectionID, string sItemID, string sUserName)
        {
            // Finds the local task mapped to the Exchange id through TdExchangeRecordItems for
            // this connection.
            int lTaskID = TaskMethods.mlGetTaskID(oClientInfo, lConnectionID, sItemID, sUserName);
            // If no task maps to the id, there is nothing to delete and true is returned. If a
            // task maps but cannot be loaded, the result is false.
            if (lTaskID > 0)
            {
                LocalTask oDelTask = new LocalTask();
                if (oDelTask.gbLoad(oClientInfo, lTaskID))
                    return oDelTask.gbDel();

                return false;
            }
            return true;
        }

        /// <summary>
        /// Liefert die TaskID eines Exchange-Tasks
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lConnectionID"></param>
        /// <param name="sItemID"></param>
        /// <param name="sUserName">Übergabeparameter, falls leer, wird der Task ansonsten nach dem Benutzer gefiltert gesucht</param>
        /// <returns></returns>
        internal static int mlGetTaskID(ClientInfo oClientInfo, Int32 lConnectionID, string sItemID, string sUserName)
        {
            // The values are passed as query parameters rather than spliced into the SQL text.
            QueryParams oQueryParams = new QueryParams("ItemID", sItemID);
            oQueryParams.AddParamInt("ConnectionID", lConnectionID);
            oQueryParams.AddParamInt("EntityID", (int)wfEnumEntities.Tasks);

            // The case-sensitive collation keeps ids that differ only in letter case from matching
            // each other.
            string sWhere = "ExchangeItemID=@ItemID COLLATE Latin1_General_CS_AS";

            // The user filter is applied only when a name is given. With an empty name, the task
            // of any user mapped to this id can be returned.
            if (!string.IsNullOrEmpty(sUserName))
            {
                oQueryParams.AddParamString("UserName", sUserName);
                sWhere += " AND t.UserName=@UserName";
            }

            // Callers treat a result greater than zero as a found task.
            int lRet = DataMethods.glGetDBValuePQ(oClientInfo, "TaskID",
                "tsTasks t LEFT JOIN TdExchangeRecordItems eri ON t.TaskID=eri.RecordID"
                + " AND eri.ExchangeConnectionID=@ConnectionID AND eri.EntityID=@EntityID", sWhere,
                oQueryParams);

            return lRet;
        }

        /// <summary>
        /// Speichert einen Termin aus Exchange in dorraDor
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lConnectionID"></param>
        /// <param name="oExchangeTask"></param>
        /// <returns></returns>
        public int glSaveRemoteTaskToLocal(ClientInfo oClientInfo, int lConnectionID, string sCreatorName, Task oExchangeTask)
        {   

            // Resolves the local TaskID for the Exchange item, filtered by the owner, then hands
            // off to the full overload.
            int lTaskID = mlGetTaskID(oClientInfo, lConnectionID, oExchangeTask.Id.UniqueId, sCreatorName);
            return glSaveRemoteTaskToLocal(oClientInfo, lConnectionID, sCreatorName, lTaskID, oExchangeTask);
        }

        /// <summary>
        /// Speichert einen Termin aus Exchange in dorraDor
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lConnectionID"></param>
        /// <param name="oExchangeTask"></param>
        /// <returns></returns>
        public int glSaveRemoteTaskToLocal(ClientInfo oClientInfo, Int32 lConnectionID, string sCreatorName, int lTaskID, Task oExchangeTask)
        {   
            // Copies an Exchange task into a new or existing local task and returns its TaskID. It
            // returns the existing ID unchanged when the local record is at least as new. Failures
            // are added to oErrors instead of being thrown, which gSyncRemoteItems relies on to
            // decide whether to commit a batch.
            try
            {
                DateTime dtCurrTime = DateTime.Now;
                LocalTask oLocalTask = new LocalTask(); 

                // The record is set up as new first. For an existing ID, gbLoad then replaces it
                // with the stored values.
                oLocalTask.gbNew(oClientInfo);

                if (lTaskID > 0)
                {
                    if (oLocalTask.gbLoad(oClientInfo, lTaskID))
                    {
                        DateTime dtChangeDate = oLocalTask.oMember.get_dtProp("ChangeDate", new DateTime());
                        // The local change is as new or newer than the Exchange copy, so nothing
                        // is written. Example: local ChangeDate 10:05 against Exchange
                        // LastModifiedTime 10:00 keeps the local data; gSyncLocalItems pushes it
                        // the other way.
                        if (dtChangeDate >= oExchangeTask.LastModifiedTime)
                            return lTaskID;
                    }
                    else
                        lTaskID = 0; // neuer Termin angelegt
                }

                //Die Merkmale, die von dem Benutzer nicht mehr veränderbar sind,
                // dürfen nur bei Neuanlage besetzt werden.
                if (lTaskID == 0)
                {
                    // Connection, owner and creator are set only on insert; an update keeps the
                    // values already stored.
                    oLocalTask.oMember.set_Prop("ImportedFromExchangeConnectionID", lConnectionID);
                    oLocalTask.oMember.set_Prop("UserName", sCreatorName);
                    oLocalTask.oMember.set_Prop("CreatorName", sCreatorName);
                }

                // WaitingOnOthers and Deferred have no local state and fall back to 0. Mapping
                // back in mbSyncLocalItem then turns them into NotStarted.
                switch (oExchangeTask.Status)
                {
                    case TaskStatus.NotStarted: // offen
                    case TaskStatus.WaitingOnOthers:
                    case TaskStatus.Deferred:
                        oLocalTask.oMember.set_Prop("TaskState", 0); // offen
                        break;

                    case TaskStatus.InProgress:
                        oLocalTask.oMember.set_Prop("TaskState", 1); // läuft
                        break;

                    case TaskStatus.Completed:
                        oLocalTask.oMember.set_Prop("TaskState", 2); // erledigt
                        break;
                }

                oLocalTask.oMember.set_Prop("TaskDesc", oExchangeTask.Subject);
                oLocalTask.oMember.set_Prop("PercentComplete", oExchangeTask.PercentComplete);

                oLocalTask.oMember.set_Prop("TaskText", ExchangeMethods.msGetBodyText(oExchangeTask));

                switch (oExchangeTask.Importance)
                {
                    case Importance.High:
                        oLocalTask.oMember.set_Prop("Importance", 2);
                        break;

                    case Importance.Low:
                        oLocalTask.oMember.set_Prop("Importance", 1);
                        break;

                    default:
                        oLocalTask.oMember.set_Prop("Importance", 0);
                        break;
                }

                if (oExchangeTask.Sensitivity == Sensitivity.Private)
                    oLocalTask.oMember.set_Prop("IsPrivate", true);
                else
                    oLocalTask.oMember.set_Prop("IsPrivate", false);

                // Missing start or due dates are replaced by the current time, because the local
                // record needs both.
                if (oExchangeTask.StartDate != null)
                    oLocalTask.oMember.set_Prop("TaskDate", oExchangeTask.StartDate.Value);
                else
                    oLocalTask.oMember.set_Prop("TaskDate", DateTime.Now);

                if (oExchangeTask.DueDate != null)
                    oLocalTask.oMember.set_Prop("TaskDueDate", oExchangeTask.DueDate.Value);
                else
                    oLocalTask.oMember.set_Prop("TaskDueDate", DateTime.Now);

                // The done flag follows IsComplete on Exchange through the local task's own
                // methods, not a raw property write.
                if (oExchangeTask.IsComplete)
                    oLocalTask.gbSetTaskDone();
                else
                    oLocalTask.gbSetTaskNotDone();

                // Any error while copying the reminder is swallowed, so the task is still saved
                // without it. When Exchange has no reminder set, the local reminder fields are
                // left as they were.
                try
                {
                    if (oExchangeTask.IsReminderSet)
                    {
                        oLocalTask.oMember.set_Prop("ReminderDate", oExchangeTask.ReminderDueBy);
                        // Remind holds the minutes from the due date to the reminder. Example: a
                        // reminder 30 minutes before due gives -30, which is not above zero, so
                        // Remind becomes 1 and ReminderDate is set to one minute before due. A
                        // reminder 60 minutes after due keeps 60.
                        System.TimeSpan timeSpan = oLocalTask.oMember.get_dtProp("ReminderDate", new System.DateTime()) - oLocalTask.oMember.get_dtProp("TaskDueDate", new System.DateTime());
                        oLocalTask.oMember.set_Prop("Remind", timeSpan.TotalMinutes);
                        if (oLocalTask.oMember.get_lProp("Remind") <= 0)
                        {
                            oLocalTask.oMember.set_Prop("Remind", 1);
                            oLocalTask.oMember.set_Prop("ReminderDate", oLocalTask.oMember.get_dtProp("TaskDueDate", new System.DateTime()).AddMinutes(-1f));
                        }
                    }
                }
                catch { }
                // The creation date always comes from Exchange, on insert and on update alike.
                oLocalTask.oMember.set_Prop("CreationDate", oExchangeTask.DateTimeCreated);

                if (lTaskID == 0)       // nur bei Insert
                    oLocalTask.oMember.set_Prop("TaskType", 0);

                // Termin-Wiederholungen speichern

                if (oLocalTask.oMember.get_lProp("TaskCycle") > 0)
                {
                    // For cycling tasks, the repeat count is forced into 1 to 100. Example: 0 or
                    // 250 becomes 100, while 12 stays 12.
                    if (oLocalTask.oMember.get_lProp("TaskCycleCount") == 0 
                        || oLocalTask.oMember.get_lProp("TaskCycleCount") > 100)
                        oLocalTask.oMember.set_Prop("TaskCycleCount", 100);
                }

                // Tasks outside a series are always saved. A task in a series is saved only if its
                // TaskDate is less than a year ahead; otherwise nothing is written and the
                // incoming lTaskID is returned.
                if (oLocalTask.oMember.get_lProp("TaskSeriesID") == 0 || 
                    (oLocalTask.oMember.get_lProp("TaskSeriesID") >0 && 
                     oLocalTask.oMember.get_dtProp("TaskDate") < DateTime.Now.AddYears(1)))
                {
                    // This flag is set right before glSave; ChangeDate is what the newer-wins
                    // checks here and in mbSyncLocalItem compare.
                    oLocalTask.oMember.set_Prop("NoChangeDateUpdate", true);
                    lTaskID = oLocalTask.glSave(oClientInfo, false, true);
                    if (lTaskID > 0)
                    {
                        // Stores the Exchange id and the time of this save in the mapping, so the
                        // task is linked for later updates and deletions.
                        ExchangeMethods.gUpdateExchangeItem(oClientInfo, lConnectionID, wfEnumEntities.Tasks,
                            lTaskID, oExchangeTask.Id.UniqueId, dtCurrTime);
                    }
                    else
                    {
                        string hh = oClientInfo.oErrors.sErrText();
                    }
                }

                oLocalTask = null;

          


            }

            catch (Exception Err)
            {
                // Reported through oErrors so that gSyncRemoteItems sees the failure and does not
                // save the SyncState for this batch.
                oClientInfo.oErrors.bAdd("Exchange Save Task: " + Err.Message);

                if (mbLogInfo)
                    oClientInfo.LogSysEvent("Exchange Save Task: " + Err.Message + " / " + Err.StackTrace);
            }
            // On an exception this is the incoming ID, or 0 when the task was treated as new.
            return lTaskID;
        }

        /// <summary>
        /// Liefert die dorraDor-Wochenid an der ein Termin vorkommt
        /// </summary>
        /// <param name="oWeekIndex"></param>
        /// <returns></returns>
        private static int lGetDorradorWeekID(DayOfTheWeekIndex oWeekIndex)
        {
            // First to Fourth give 1 to 4; Last and any other index also give 4. Example: Last and
            // Fourth both yield 4.
            switch(oWeekIndex)
            {
                case DayOfTheWeekIndex.First:
                    return 1;

                case DayOfTheWeekIndex.Second:
                    return 2;

                case DayOfTheWeekIndex.Third:
                    return 3;

                case DayOfTheWeekIndex.Fourth:
                    return 4;

                case DayOfTheWeekIndex.Last:
                    return 4;

                default:
                    return 4;
            }
        }


        /// <summary>
        /// Löscht alle Tasks, die mit Exchange synchron gehalten wurden.
        /// </summary>
        /// <param name="lExchangeConnectionID"></param>
        public static Boolean gbDeleteAllLocalTasks(ClientInfo oClientInfo, int lExchangeConnectionID)
        {

            // A connection ID of zero or less does nothing and reports success.
            if (lExchangeConnectionID > 0)
            {
                try
                {
                    // The same parameter object is reused for the owner lookup and the task query,
                    // with UserName added in between.
                    QueryParams oQueryParams = new QueryParams("ConnectionID", lExchangeConnectionID);
                    string sUserName = DataMethods.gsGetDBValuePQ(oClientInfo, "OwnerUserInitial", "TdExchangeConnections",
                "ExchangeConnectionID=@ConnectionID", oQueryParams);

                    oQueryParams.AddParamString("UserName", sUserName);

                    // Only tasks imported from this connection and owned by its owner are deleted.
                    // Tasks that were created locally and only pushed to Exchange stay.
                    Recordset rsAppointments = DataMethods.grsGetDBRecordsetPQ(oClientInfo,
                        "TaskID", "tsTasks", "ImportedFromExchangeConnectionID=@ConnectionID AND UserName=@UserName", oQueryParams);
                    while (!rsAppointments.EOF)
                    {
                        LocalTask oClientTask = new LocalTask();
                        if (oClientTask.gbLoad(oClientInfo, rsAppointments.get_Item("TaskID").lValue))
                            oClientTask.gbDel();

                        rsAppointments.MoveNext();
                    }

                    // Clearing SyncState makes the next gSyncRemoteItems run take the empty-state
                    // branch again. Clearing LastSyncDate resets the connection's sync date.
                    DataMethods2.glDBUpdate(oClientInfo, "TdExchangeConnections", "LastSyncDate=NULL,SyncState=NULL",
                        "ExchangeConnectionID=" + lExchangeConnectionID.ToString());

                    // With the mapping dates cleared, gSyncLocalItems treats the tasks as never
                    // synced. Only those with a TaskDate within the last month are pushed again.
                    DataMethods2.glDBUpdate(oClientInfo, "TdExchangeRecordItems", "LastSyncDate=NULL",
                        "ExchangeConnectionID=" + lExchangeConnectionID.ToString() + " AND EntityID=" + ((int)wfEnumEntities.Tasks).ToString());
                }

                catch (Exception Err)
                {
                    // Tasks deleted before the error stay deleted, and the sync state is not reset
                    // in that case.
                    oClientInfo.oErrors.bAdd("Fehler beim Löschen der Termine:" + Err.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Markiert einen Termin zum Löschen im Exchange-Server
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lTaskID"></param>
        public static void gbMarkForDeleting(ClientInfo oClientInfo, int lTaskID)
        {
            if (lTaskID > 0)
            {
                // Collects every mapped Exchange id of the task across all connections, ignoring
                // mapping rows with an empty id.
                Recordset rsExchangeItems = DataMethods.grsGetDBRecordset(oClientInfo,
                    "ExchangeItemID,ExchangeConnectionID", "TdExchangeRecordItems",
                    "isNull(ExchangeItemID,'')<>'' AND EntityID=" + ((int)wfEnumEntities.Tasks).ToString() + " AND RecordID=" + lTaskID.ToString(), "", "",
                    wfEnumDataSources.wfDataSourceSystem);
                while (!rsExchangeItems.EOF)
                {
                    // A queue entry is added only if the same id and connection are not already
                    // queued, so marking a task twice gives one row.
                    if (!DataMethods.gbDBExists(oClientInfo, "PendingDeleteItemID", "TdExchangePendingDeletes",
                        "DeletedExchangeItemID=" + rsExchangeItems.get_Item("ExchangeItemID").sValue.gsStr2Sql() + "  COLLATE Latin1_General_CS_AS "
                            + " AND Entity='Task' "
                            + " AND ExchangeConnectionID=" + rsExchangeItems.get_Item("ExchangeConnectionID").lValue.ToString()))
                    {
                        // The new row's key comes from glGetNextRecordID; the Exchange id is added
                        // to the INSERT through gsStr2Sql.
                        int lID = RecordID.glGetNextRecordID(oClientInfo, "TdExchangePendingDeletes");

                        DataMethods2.glDBExecute(oClientInfo, "INSERT INTO TdExchangePendingDeletes (PendingDeleteItemID,DeletedExchangeItemID,Entity,ExchangeConnectionID) "
                            + " VALUES (" + lID.ToString() + "," + rsExchangeItems.get_Item("ExchangeItemID").sValue.gsStr2Sql() + ",'Task',"
                            + rsExchangeItems.get_Item("ExchangeConnectionID").lValue.ToString() + ")");
                    }

                    rsExchangeItems.MoveNext();
                }
            }
        }

        /// <summary>
        /// Exchange-Termine löschen, wenn lokal gelöscht wurden
        /// </summary>
        public override void gDeleteLocalPendingItems()
        {
            try
            {
                // Reads the queued deletions for this connection only; queue rows of other
                // connections are handled by their own instances.
                Recordset rsPendingDeletes = DataMethods.grsGetDBRecordset(moClientInfo, "PendingDeleteItemID,DeletedExchangeItemID",
                    "TdExchangePendingDeletes", "Entity='Task' AND ExchangeConnectionID=" + mlConnectionID, "", "", wfEnumDataSources.wfDataSourceSystem);

                while (!rsPendingDeletes.EOF)
                {
                    // Each deletion catches its own errors, so one failing item does not stop the
                    // rest of the queue.
                    gDeleteLocalPendingItem(moClientInfo, mlConnectionID, moExchangeService, oFolder, rsPendingDeletes.get_Item("PendingDeleteItemID").lValue,
                        rsPendingDeletes.get_Item("DeletedExchangeItemID").sValue);

                    rsPendingDeletes.MoveNext();
                }
            }
            catch (Exception Err)
            {
                if (mbLogInfo)
                    moClientInfo.LogSysEvent("Exchange Task gDeleteLocalPendingItems:" + Err.Message + " StackTrace: " + Err.StackTrace);
            }
        }

        private void gDeleteLocalPendingItem(ClientInfo oClientInfo, Int32 lConnectionID, ExchangeService oExchangeService, FolderId oTaskFolderID, Int32 lPendingDeleteItemID, string sDeletedExchangeItemID)
        {
            try
            {
                // Searches for the queued id in the connection's folder only.
                SearchFilter sf = new SearchFilter.IsEqualTo(ItemSchema.Id, sDeletedExchangeItemID);
                FindItemsResults<Item> findResults = oExchangeService.FindItems(oTaskFolderID, sf, new ItemView(10));
                // When the item is no longer found, nothing is deleted remotely, but the queue row
                // is still removed below.
                if (findResults.TotalCount > 0)
                {
                    Task oExchangeTask = (Task)findResults.Items[0];
                    oExchangeTask.Load();
                    oExchangeTask.Delete(DeleteMode.SoftDelete); // Termine sofort löschen und nicht in den Papierkorb schieben  
                }

                // Runs only if the lookup and delete did not throw. A failed attempt keeps the
                // row, and the deletion is tried again in the next gDeleteLocalPendingItems pass.
                DataMethods2.glDBDelete(oClientInfo, "TdExchangePendingDeletes",
                    "PendingDeleteItemID=" + lPendingDeleteItemID.ToString() + " AND ExchangeConnectionID=" + lConnectionID.ToString());
            }
            catch (Exception Err)
            {
                if (mbLogInfo)
                    oClientInfo.LogSysEvent("Exchange Task gDeleteLocalPendingItem:" + Err.Message + " StackTrace: " + Err.StackTrace);
            }
        }

    }
}
