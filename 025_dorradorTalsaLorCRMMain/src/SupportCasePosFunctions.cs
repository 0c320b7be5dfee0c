/*
 * Saves, deletes and reassigns support case positions held in table tdSupportCasePos, reporting
 * failures by adding translated messages to the client's error list and returning false.
 * gbCreatePosition calls gbUpdatePosition in insert-only mode. gbUpdatePosition checks the
 * required members and fills in defaults. It then builds an UPDATE or an INSERT, depending on
 * whether a row with the PosID already exists. After a successful write it raises an event for new
 * rows and marks the parent case as changed. gbDelete removes one row inside its own transaction,
 * while gbSetCase moves a position to another case, copies the old case's document references and
 * can delete the old case.
 */
namespace dorrador.TalsaLor.CRM.Main
{
    // Class Imports / Class Aliases
    using System;
    using dorrador.Sys.Data;
    using ClientInfo = dorrador.Sys.Data.ClientInfo;
    using Recordset = dorrador.Sys.Data.Recordset;
    using SysEvents = dorrador.Sys.Main.SysEvents;
    using Dictionary = dorrador.Sys.Main.Dictionary;
    using DataTypeFunctions = dorrador.Sys.Tools.DataTypeFunctions;
    using StringFunctions = dorrador.Sys.Tools.StringFunctions;
    using DynamicObject = dorrador.Sys.Tools.DynamicObject;
    using DataMethods = dorrador.Sys.Data.DataMethods;
    using DataMethods2 = dorrador.Sys.Data.DataMethods2;
    using DynamicObjectTools = dorrador.Sys.Data.DynamicObjectTools;
    using FastRecordset = dorrador.Sys.Data.FastRecordset;
    using DocDocumentsT = dorrador.Sys.Document.DocDocumentsT;

    public class SupportCasePosFunctions
    {
        /// <summary>
        /// Because insert-only mode is used, this fails when a row with the PosID already exists,
        /// so an existing position is never overwritten.
        /// </summary>
        public static bool gbCreatePosition(ClientInfo oClientInfo, SupportCasePos oPos)
        {
            return gbUpdatePosition(oClientInfo, oPos, bOnlyInsert: true);
        }

        /// <summary>
        /// PosID and CaseID must already be set by the caller, since neither is generated here.
        /// Returns true without writing when no member maps to a table column.
        /// </summary>
        internal static bool gbUpdatePosition(ClientInfo oClientInfo, SupportCasePos oPos, bool bOnlyInsert)
        {
            string sSql = string.Empty;
            // The filter 1=2 matches no rows. The recordset is read only for its column layout,
            // which the expression builders use to match members to columns.
            Recordset oRs = DataMethods.grsGetDBRecordsetCache(oClientInfo, "*", "tdSupportCasePos", "1=2", "", "", (PublicEnums.wfEnumDataSources)2);
            bool bNew = false;
            // Zero counts as missing for both IDs. PosType uses -1 as its missing marker, so 0
            // stays a valid type.
            if (oPos.oMembers.get_lProp("PosID", 0) == 0 || oPos.oMembers.get_lProp("CaseID", 0) == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Supportfallposition wurde nicht initialisiert!"));
                return false;
            }
            else if (oPos.oMembers.get_lProp("PosType", -1) == -1)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Aktion ist kein Aktionstyp zugewiesen!"));
                return false;
            }
            else if (string.IsNullOrEmpty(oPos.oMembers.get_sProp("PosDesc", "")))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Aktion ist keine Beschreibung zugewiesen!"));
                return false;
            }
            else if (string.IsNullOrEmpty(oPos.oMembers.get_sProp("UserName", "")))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Aktion ist kein Benutzer zugewiesen!"));
                return false;
            }
            else
            {
                // A MailID or SendMailID of 0 is removed instead of written, so that column is
                // left out of the generated SQL.
                if (oPos.oMembers.bPropExists("MailID") && oPos.oMembers.get_lProp("MailID", 0) == 0)
                    oPos.oMembers.gbRemoveProperty("MailID");
                if (oPos.oMembers.bPropExists("SendMailID") && oPos.oMembers.get_lProp("SendMailID", 0) == 0)
                    oPos.oMembers.gbRemoveProperty("SendMailID");
                // An empty or invalid date falls back to the client's booking date, stored as a
                // short date string.
                if (!DataTypeFunctions.gbDate(oPos.oMembers.get_sProp("PosDate", "")))
                    oPos.oMembers.set_Prop("PosDate", oClientInfo.oClientProperties.dtBookingDate.ToShortDateString());
                if (!DataTypeFunctions.gbDate(oPos.oMembers.get_sProp("DueDate", "")))
                    oPos.oMembers.set_Prop("DueDate", oClientInfo.oClientProperties.dtBookingDate.ToShortDateString());
                // The description is cut to its first 150 characters before the SQL is built.
                oPos.oMembers.set_Prop("PosDesc", StringFunctions.Left(oPos.oMembers.get_sProp("PosDesc", ""), 150));
                // The existence check chooses the statement: an existing row gets an UPDATE,
                // unless insert-only mode was requested, and a missing row gets an INSERT.
                if (DataMethods.gbDBExists(oClientInfo, "PosID", "tdSupportCasePos", "PosID=" + oPos.oMembers.get_lProp("PosID", 0).ToString(), (PublicEnums.wfEnumDataSources)2))
                {
                    if (bOnlyInsert)
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Supportfallposition existiert bereits!"));
                        return false;
                    }
                    string sSet = string.Empty;
                    if (!DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oPos.oMembers, oRs, string.Empty, ref sSet))
                        return false;
                    // An empty SET list means no member matched a column, so true is returned and
                    // gbSetChanged is never reached.
                    if (string.IsNullOrEmpty(sSet))
                        return true;
                    sSql = "UPDATE tdSupportCasePos SET " + sSet + " WHERE PosID=" + oPos.oMembers.get_lProp("PosID", 0).ToString();
                }
                else
                {
                    string sCols = string.Empty;
                    string sVals = string.Empty;
                    if (!DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oPos.oMembers, oRs, string.Empty, ref sCols, ref sVals))
                        return false;
                    if (string.IsNullOrEmpty(sCols))
                        return true;
                    sSql = "INSERT tdSupportCasePos(" + sCols + ")VALUES(" + sVals + ")";
                    bNew = true;
                }
                oRs.Close();
                if (!string.IsNullOrEmpty(sSql))
                {
                    // Exactly one affected row counts as success. Zero or several rows return
                    // false.
                    if (!(DataMethods2.glDBExecute(oClientInfo, sSql) == 1))
                        return false;
                }
                // Only inserts raise the after-event. The position is passed wrapped in a
                // DynamicObject under the key "Pos".
                if (bNew)
                {
                    DynamicObject oObj = new DynamicObject();
                    oObj.set_Prop("Pos", oPos);
                    SysEvents.gbRaiseAfterEventObject(oClientInfo, "SupportCasePos", "Insert", "", oObj);
                }
                // Runs after both inserts and updates. If it fails, false is returned even though
                // the row has already been written.
                if (!SupportCaseFunctions.gbSetChanged(oClientInfo, oPos.oMembers.get_lProp("CaseID", 0)))
                    return false;
                return true;
            }
        }

        /// <summary>
        /// Any failure throws inside the try block, including a delete that affects anything other
        /// than exactly one row. The catch rolls back and returns false.
        /// </summary>
        public static bool gbDelete(ClientInfo oClientInfo, int lPosID)
        {
            try
            {
                if (!oClientInfo.oDataConn.gbBeginTrans(oClientInfo))
                    throw new Exception("Supportfall (Transaktion) konnte nicht ausgeführt werden!");
                if (!(DataMethods2.glDBDelete(oClientInfo, "tdSupportCasePos", "PosID=" + lPosID.ToString()) == 1))
                    throw new Exception("Fehler beim Löschen der Position!");
                if (!oClientInfo.oDataConn.gbCommitTrans(oClientInfo))
                    throw new Exception("Supportfall (Transaktion) konnte nicht ausgeführt werden!");
                return true;
            }
            catch (Exception e)
            {
                // Rolls back only while a transaction is still open, because the failure may have
                // come from BeginTrans itself.
                if (oClientInfo.oDataConn.get_gbInTrans(oClientInfo))
                    oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                // Earlier errors are cleared, so the list afterwards holds only this message.
                oClientInfo.oErrors.bClear();
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Moves position lPosID to case lNewCaseID. It stops with false if the position already
        /// belongs to that case or if the update does not hit exactly one row.
        /// </summary>
        public static bool gbSetCase(ClientInfo oClientInfo, int lPosID, int lNewCaseID, bool bDeleteCase)
        {
            int lOldCaseID = 0;
            lOldCaseID = DataMethods.glGetDBValue(oClientInfo, "CaseID", "tdSupportCasePos", "PosID=" + lPosID.ToString(), 0, (PublicEnums.wfEnumDataSources)2);
            if (lOldCaseID == lNewCaseID)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Fall kann nicht sich selbst zugwiesen werden."));
                return false;
            }
            if (!(DataMethods2.glDBUpdate(oClientInfo, "tdSupportCasePos", "CaseID=" + lNewCaseID.ToString(), "PosID=" + lPosID.ToString()) == 1))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Position!"));
                return false;
            }
            // Reads the document references with TypeID 10 that point to the old case, and adds a
            // reference to the new case for each DocumentID. The old references are not removed
            // here.
            FastRecordset oDrs = DataMethods.gfrsGetFastRecordset(oClientInfo, "DocumentID", "tdDocumentReferences", "TypeID=10 AND ReferenceID=" + lOldCaseID.ToString(), "", "", (PublicEnums.wfEnumDataSources)2);
            while (!oDrs.EOF)
            {
                DocDocumentsT.gbAddDocumentRef(oClientInfo, oDrs.get_Item(0).lValue, lNewCaseID, 10);
                oDrs.MoveNext();
            }
            oDrs.Close();
            // The old case is deleted only when requested, after its document references have been
            // copied to the new case.
            if (bDeleteCase)
            {
                if (!SupportCaseFunctions.gbDelete(oClientInfo, lOldCaseID))
                    return false;
            }
            // Stamps the new case with the current time and user. The row count of this update is
            // not checked, so true is returned either way.
            DataMethods2.glDBUpdate(oClientInfo, "tdSupportCases", "ChangeDate=" + DateTime.Now.gs2Sql(true) + ", ChangeUser=" + oClientInfo.oClientProperties.sCurrentUser.gs2Sql(), "CaseID=" + lNewCaseID.ToString());
            return true;
        }
    }
}
