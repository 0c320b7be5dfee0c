/*
 * Manages named locks kept as rows in tsClientSysLocks in the system data source, keyed by current
 * database, lock name and object ID. Setting a lock opens a transaction, checks for conflicts with
 * an exclusive table hint, then increments the caller's row count or inserts a new row, raises a
 * SetSysLock event and commits. Releasing decrements the count and deletes the row once it falls
 * below one. The collection variants set items in order and release the ones already set when any
 * item fails, retrying until a timeout. Conflict messages name the holders, looked up in tsUsers.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;

using DataEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.Sys.Main
{
    public class SysLocks
    {
        public static bool gbSetSysLock(ClientInfo oClientInfo, PublicEnums.wfEnumSysLockTypes nLockType, string sLockName, string sLockID, ref string sErrMsg)
        {
            // Uses a default timeout of 5, which gbSetSysLock compares against DateDiff in
            // seconds.
            return gbSetSysLock(oClientInfo, nLockType, sLockName, sLockID, ref sErrMsg, 5);
        }

        public static bool gbSetSysLock(ClientInfo oClientInfo, PublicEnums.wfEnumSysLockTypes nLockType, string sLockName, string sLockID, ref string sErrMsg, int lTimeout)
        {
            // BeginTrans und Sperrung beantragen
            // Dauert es zu lange, wird abgebrochen und False zurückgemeldet

            if (StringFunctions.Trim(sLockID).bIsNullOrEmpty()) sLockID = "*";

            DateTime Starttime = DateTime.Now;
            // Each attempt opens a transaction and checks with the exclusive flag, so the table
            // hint is held from the check through the insert or update. On conflict the
            // transaction is committed before waiting, which drops that hold. On success the loop
            // breaks with the transaction still open until the final commit.
            while (true)
            {
                // 3.4R5, 3.4R6
                oClientInfo.oDataConn.gbBeginTrans(oClientInfo, DataEnums.wfEnumDataSources.wfDataSourceSystem);
                if (gbCheckSysLock(oClientInfo, nLockType, sLockName, sLockID, ref sErrMsg, true)) break;
                oClientInfo.oDataConn.gbCommitTrans(oClientInfo, DataEnums.wfEnumDataSources.wfDataSourceSystem);

                // Gives up once DateDiff reports more than lTimeout seconds, returning false with
                // sErrMsg from the last check and no transaction left open.
                if (DataTypeFunctions.DateDiff("s", Starttime, DateTime.Now) > lTimeout) return false;

                // Waits through BasicFunctions.DoEvents before the next attempt.
                BasicFunctions.DoEvents(100);
            }
            // The row key includes ClientID, unlike the check's filter, so setting the same lock
            // again from the same client finds its own row and reuses it.
            string sWhere = "ClientID=" + DataTools.gsStr2Sql(oClientInfo.sClientID) + " AND DatabaseName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)) + " AND LockName=" + DataTools.gsStr2Sql(sLockName) + " AND LockObjectID=" + DataTools.gsStr2Sql(sLockID);

            if (DataMethods.gbDBExists(oClientInfo, "LockName", "tsClientSysLocks", sWhere, DataEnums.wfEnumDataSources.wfDataSourceSystem))
            {
                // Each repeated set raises LockCount by one, so every set needs a matching
                // gReleaseSysLock. A private request also overwrites the stored LockType with 1,
                // while other types leave it unchanged.
                string SQL = "LockCount=LockCount+1";
                if (nLockType == PublicEnums.wfEnumSysLockTypes.wfSysLockTypePrivate) SQL += ",LockType=1";
                DataMethods2.glDBUpdate(oClientInfo, "tsClientSysLocks", SQL, sWhere, DataEnums.wfEnumDataSources.wfDataSourceSystem);
            }
            else
            {
                string sFields = "ClientID,DatabaseName,LockName,LockObjectID,UserName,LockType,LockCount";
                // A new row starts with LockCount 1 and the enum's integer value as LockType. The
                // stored user value is later matched against tsUsers.UserInitials when building
                // conflict messages.
                string sValues = DataTools.gsStr2Sql(oClientInfo.sClientID) + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)) + "," + DataTools.gsStr2Sql(sLockName) + "," + DataTools.gsStr2Sql(sLockID) + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + "," + Convert.ToString((int)nLockType) + ",1";

                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tsClientSysLocks(" + sFields + ") VALUES(" + sValues + ")", DataEnums.wfEnumDataSources.wfDataSourceSystem);
            }

            // 3.4R10 Benachrichtigug für Lock
            DynamicObject oLock = new DynamicObject();
            oLock.set_Prop("LockType", nLockType);
            oLock.set_Prop("LockName", sLockName);
            oLock.set_Prop("LockID", sLockID);
            // The event is raised inside the still-open transaction, before the commit.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "SysLocks", "SetSysLock", "", oLock);

            // The method's result is the commit's result, so a failed commit reports false even
            // though the row was written.
            return oClientInfo.oDataConn.gbCommitTrans(oClientInfo, DataEnums.wfEnumDataSources.wfDataSourceSystem);
        }

        public static bool gbCheckSysLock(ClientInfo oClientInfo, PublicEnums.wfEnumSysLockTypes nLockType, string sLockName, string sLockID, ref string sErrMsg)
        {
            return gbCheckSysLock(oClientInfo, nLockType, sLockName, sLockID, ref sErrMsg, false);
        }

        public static bool gbCheckSysLock(ClientInfo oClientInfo, PublicEnums.wfEnumSysLockTypes nLockType, string sLockName, string sLockID, ref string sErrMsg, bool bExlusiveLock)
        {
            // Same "*" mapping as in gbSetSysLock, so both methods query the same rows.
            if (StringFunctions.Trim(sLockID).bIsNullOrEmpty()) sLockID = "*";

            // This filter spans all clients and users, so any holder of the same name and object
            // in the current database is considered.
            string sWhere = "DatabaseName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)) + " AND LockName=" + DataTools.gsStr2Sql(sLockName) + " AND LockObjectID=" + DataTools.gsStr2Sql(sLockID);
            string sUsers = "";

            string sClientSysLocks = "tsClientSysLocks";
            // With bExlusiveLock, the table name carries the SQL Server TABLOCKX hint, which holds
            // an exclusive table lock until the surrounding transaction ends.
            if (bExlusiveLock) sClientSysLocks += " WITH (TABLOCKX) ";

            bool bLocked = false;
            FastRecordset oFRS;

            // An exclusive request succeeds only if no row exists for the object at all, including
            // a row held by the same user or client.
            if (nLockType == PublicEnums.wfEnumSysLockTypes.wfSysLockTypeExclusive)
            {
                oFRS = DataMethods.gfrsGetFastRecordset(oClientInfo, "UserName", sClientSysLocks, sWhere, "", "", DataEnums.wfEnumDataSources.wfDataSourceSystem);

                // Set lock if the following holds:
                // Nobody has set a lock to this object
                if (oFRS.EOF)
                {
                    bLocked = true;
                }
                else
                {
                    // Builds a comma-separated list of every holder's UserName for the message.
                    while (!oFRS.EOF)
                    {
                        if (sUsers.bIsNotNullOrEmpty()) sUsers += ",";
                        sUsers += oFRS.get_Fields(0).sValue;         // UserName
                        oFRS.MoveNext();
                    }

                    sErrMsg = msErrorMessage(oClientInfo, sLockName, sLockID, sUsers);                  // Fehlermeldung der Synchro-Sperre ermitteln
                }
                oFRS.Close();

                return bLocked;
            }
            else if (nLockType == PublicEnums.wfEnumSysLockTypes.wfSysLockTypePrivate)
            {
                bLocked = false;

                // Set lock if the following holds:
                // There is a shared lock on this object set by the user
                oFRS = DataMethods.gfrsGetFastRecordset(oClientInfo, "UserName", sClientSysLocks, sWhere + " AND LockType=2", "", "", DataEnums.wfEnumDataSources.wfDataSourceSystem);
                // A private request is blocked by any row stored with LockType 2, whoever holds
                // it.
                if (oFRS.EOF)
                {
                    // oder
                    // von anderen Benutzer wurde die Objektsperre gesetzt

                    oFRS = DataMethods.gfrsGetFastRecordset(oClientInfo, "UserName", sClientSysLocks, sWhere + " AND UserName<>" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), "", "", DataEnums.wfEnumDataSources.wfDataSourceSystem);
                    if (oFRS.EOF) bLocked = true;
                }

                // When the request is blocked, oFRS is whichever query ran last, so the listed
                // names come from that query.
                if (!bLocked)
                {
                    // Fehlermeldung der Synchro-Sperre ermitteln
                    while (!oFRS.EOF)
                    {
                        if (sUsers.bIsNotNullOrEmpty()) sUsers += ",";
                        sUsers += oFRS.get_Fields(0).sValue;         // UserName
                        oFRS.MoveNext();
                    }
                    sErrMsg = msErrorMessage(oClientInfo, sLockName, sLockID, sUsers);
                }
                oFRS.Close();
                return bLocked;
            }
            else
            {
                bLocked = false;

                // Set lock if the following holds:
                // There is a shared lock on this object set by the user
                oFRS = DataMethods.gfrsGetFastRecordset(oClientInfo, "UserName", sClientSysLocks, sWhere + " AND LockType=2", "", "", DataEnums.wfEnumDataSources.wfDataSourceSystem);
                // The second query is narrower than the first, so it is always empty here. For
                // other lock types the result is therefore true exactly when no LockType 2 row
                // exists.
                if (oFRS.EOF)
                {
                    // oder
                    // von anderen Benutzer wurde die Objektsperre gesetzt
                    oFRS = DataMethods.gfrsGetFastRecordset(oClientInfo, "UserName", "tsClientSysLocks", sWhere + " AND LockType=2 AND UserName<>" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), "", "", DataEnums.wfEnumDataSources.wfDataSourceSystem);
                    if (oFRS.EOF) bLocked = true;
                }

                if (!bLocked)
                {
                    // Fehlermeldung der Synchro-Sperre ermitteln
                    while (!oFRS.EOF)
                    {
                        if (sUsers.bIsNotNullOrEmpty()) sUsers += ",";
                        sUsers += oFRS.get_Fields(0).sValue;         // UserName
                        oFRS.MoveNext();
                    }
                    sErrMsg = msErrorMessage(oClientInfo, sLockName, sLockID, sUsers);
                }

                oFRS.Close();
                return bLocked;
            }
        }

        public static void gReleaseSysLock(ClientInfo oClientInfo, string sLockName, string sLockID)
        {
            if (StringFunctions.Trim(sLockID).bIsNullOrEmpty()) sLockID = "*";

            string sWhere = "ClientID=" + DataTools.gsStr2Sql(oClientInfo.sClientID) + " AND DatabaseName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.get_sCurrentDatabase(false)) + " AND LockName=" + DataTools.gsStr2Sql(sLockName) + " AND LockObjectID=" + DataTools.gsStr2Sql(sLockID);

            // Only this client's row is decremented. Releasing a lock that was never set changes
            // no rows but still raises the event.
            DataMethods2.glDBUpdate(oClientInfo, "tsClientSysLocks", "LockCount = LockCount-1", sWhere, DataEnums.wfEnumDataSources.wfDataSourceSystem);

            // Rows whose count reaches zero are deleted, so LockCount never stays at zero or below
            // in the table.
            sWhere += " AND LockCount<1";
            DataMethods2.glDBDelete(oClientInfo, "tsClientSysLocks", sWhere, DataEnums.wfEnumDataSources.wfDataSourceSystem);

            // 3.4R10 Benachrichtigug für Lock
            DynamicObject oLock = new DynamicObject();
            oLock.set_Prop("LockName", sLockName);
            oLock.set_Prop("LockID", sLockID);
            // Unlike the set path, the release runs outside any explicit transaction before the
            // event is raised.
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "SysLocks", "ReleaseSysLock", "", oLock);
        }

        public static bool gbSetSysLockCol(ClientInfo oClientInfo, SysLockCol oSysLockCol, ref string sErrMsg)
        {
            return gbSetSysLockCol(oClientInfo, oSysLockCol, ref sErrMsg, 5);
        }

        public static bool gbSetSysLockCol(ClientInfo oClientInfo, SysLockCol oSysLockCol, ref string sErrMsg, int lTimeout)
        {
            bool bLocked = false;
            DateTime Starttime = DateTime.Now;

            while (true)
            {
                bool bResult = true;
                // Each round starts with a clean message, so after a failure sErrMsg comes from
                // the item that failed in the latest round.
                sErrMsg = "";

                // Items are locked in collection order, each with a one-second timeout, and the
                // loop stops at the first failure. An empty collection succeeds immediately.
                foreach (SysLockColItem oItem in oSysLockCol)
                {
                    bResult = gbSetSysLock(oClientInfo, oItem.nLockType, oItem.sLockName, oItem.sLockID, ref sErrMsg, 1);
                    if (bResult) oItem.bLocked = true;
                    else break;
                }

                if (bResult)
                {
                    sErrMsg = "";
                    bLocked = true;
                    break;
                }
                else
                {
                    // Rollback releases only items flagged bLocked and clears their flags, so the
                    // next round starts with nothing held.
                    gReleaseSysLockCol(oClientInfo, oSysLockCol, true);
                    if (DataTypeFunctions.DateDiff("s", Starttime, DateTime.Now) > lTimeout) return bLocked;

                    // Retries after DoEvents(0), with no extra wait beyond each item's own
                    // timeout.
                    BasicFunctions.DoEvents(0);
                }
            }

            return bLocked;

        }

        /// <summary>
        /// Without bRollback, every item is released regardless of its flag. With bRollback, only
        /// items set in the current attempt are released. A null collection is ignored.
        /// </summary>
        public static void gReleaseSysLockCol(ClientInfo oClientInfo, SysLockCol oSysLockCol, bool bRollback = false)
        {
            if (oSysLockCol == null) return;

            foreach (SysLockColItem oItem in oSysLockCol)
            {
                if (!bRollback || oItem.bLocked)
                {
                    gReleaseSysLock(oClientInfo, oItem.sLockName, oItem.sLockID);
                    oItem.bLocked = false;
                }
            }
        }

        private static string msErrorMessage(ClientInfo oClientInfo, string sLockName, string sLockID, string sUsers)
        {
            // Reads the lock's LockDesc from tsSysLocks, with the lock name passed as the fallback
            // value.
            string sLockDesc = DataMethods.gsGetDBValue(oClientInfo, "LockDesc", "tsSysLocks", "LockName=" + DataTools.gsStr2Sql(sLockName), sLockName, DataEnums.wfEnumDataSources.wfDataSourceSystem);

            string sErrMsg;
            string[] arrUsers = StringFunctions.Split(sUsers, ",");
            // UBound 0 means one holder, which selects the singular text. For example, "AB,CD"
            // gives UBound 1 and the plural text.
            if (BasicFunctions.UBound((Array)arrUsers) == 0) sErrMsg = Dictionary.gsTranslate(oClientInfo, "$1 ist gesperrt durch den Benutzer $2");
            else sErrMsg = Dictionary.gsTranslate(oClientInfo, "$1 ist gesperrt durch die Benutzer $2");

            sLockDesc = Dictionary.gsTranslate(oClientInfo, sLockDesc);
            sErrMsg = StringFunctions.Replace(sErrMsg, "$1", sLockDesc, true);

            // Replaces each stored value with the matching tsUsers.UserName found by UserInitials,
            // keeping the original value as the fallback.
            for (int i = 0; i <= BasicFunctions.UBound((Array)arrUsers); i++)
                arrUsers[i] = DataMethods.gsGetDBValue(oClientInfo, "UserName", "tsUsers", "UserInitials=" + DataTools.gsStr2Sql(arrUsers[i]), arrUsers[i], DataEnums.wfEnumDataSources.wfDataSourceSystem);

            sErrMsg = StringFunctions.Replace(sErrMsg, "$2", StringFunctions.Join(arrUsers, ","), true);
            return sErrMsg;
        }
    }
}
