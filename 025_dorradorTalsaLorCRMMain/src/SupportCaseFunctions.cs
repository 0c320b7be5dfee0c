/*
 * Changes a support case's tracked fields and records each change, closes, reopens and deletes
 * cases, and maintains case links, category assignments, copied attributes and workflow events in
 * the database. Most setters go through gbChangeMember. It compares old and new values as strings
 * and, for a case that is not new, adds a position whose comment reads "old -> new". On a state
 * change it may call gbClose or gbReOpen with bWithTrans false, so they run inside the caller's
 * transaction and leave saving to the caller. With their own transaction, gbClose and gbReOpen
 * begin, save, raise an after event and commit. On an exception they roll back and leave only the
 * translated message in oClientInfo.oErrors.
 */
#region

using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Workflow;
using System;

#endregion

namespace dorrador.TalsaLor.CRM.Main
{
    public class SupportCaseFunctions
    {
        /// <summary>
        /// Clears ContactID to 0 only when the address really changes, then records the change as
        /// an "Edit" position. The contact stays cleared even if gbChangeMember then fails.
        /// </summary>
        public static bool gbSetAddress(ClientInfo oClientInfo, SupportCase oCase, int lAddressID)
        {
            //Contact zurücksetzen
            if (oCase.oMembers.get_lProp("AddressID") != lAddressID)
                oCase.oMembers.set_Prop("ContactID", 0);

            return gbChangeMember(oClientInfo, oCase, "AddressID", lAddressID, "Edit");
        }

        /// <summary>
        /// Skips gbChangeMember when the ID is unchanged, so no position is written. gbChangeMember
        /// repeats a string comparison of its own.
        /// </summary>
        public static bool gbSetContactPartner(ClientInfo oClientInfo, SupportCase oCase, int lContactPartnerID)
        {
            var success = true;
            if (oCase.oMembers.get_lProp("ContactID") != lContactPartnerID)
                success = gbChangeMember(oClientInfo, oCase, "ContactID", lContactPartnerID, "Edit");
            return success;
        }

        public static bool gbSetCreationWorkflow(ClientInfo oClientInfo, SupportCase oCase)
        {
            return true;
        }

        /// <summary>
        /// Builds the "old -&gt; new" position text from entity descriptions. Only the five member
        /// names mapped below get a description table; for any other member both sides stay empty
        /// and the result is an empty string.
        /// </summary>
        private static string msGetChangeComment(ClientInfo oClientInfo, string sMemberName, object oOldValue, object oNewValue)
        {
            var oFS = new FastString();
            var sTable = string.Empty;
            var sOldValue = string.Empty;
            var sNewValue = string.Empty;

            // Maps the member name to the table that Entities.gsGetEntityDesc uses to turn the raw
            // ID or user value into a readable description.
            switch (sMemberName)
            {
                case "AddressID":
                    sTable = "Addresses";
                    break;
                case "CaseState":
                    sTable = "SupportCaseStates";
                    break;
                case "SupportDepartment":
                    sTable = "SupportDepartments";
                    break;
                case "HandlingUser":
                    sTable = "DatabaseUsers";
                    break;
                case "CasePriority":
                    sTable = "SupportPriorities";
                    break;
                default:
                    sTable = string.Empty;
                    break;
            }
            if (!string.IsNullOrEmpty(sTable))
            {
                sOldValue = Entities.gsGetEntityDesc(oClientInfo, sTable, oOldValue);
                sNewValue = Entities.gsGetEntityDesc(oClientInfo, sTable, oNewValue);
            }
            // A side without a description is shown as the translated "(leer)" text, but only if
            // the other side has one. For example, a priority set for the first time gives "(leer)
            // -> <new priority description>", while two empty sides give no text at all.
            if (!string.IsNullOrEmpty(sOldValue) || !string.IsNullOrEmpty(sNewValue))
            {
                if (string.IsNullOrEmpty(sOldValue))
                    sOldValue = Dictionary.gsTranslate(oClientInfo, "(leer)");
                if (string.IsNullOrEmpty(sNewValue))
                    sNewValue = Dictionary.gsTranslate(oClientInfo, "(leer)");

                //Altes Feld hinzufügen
                oFS.bAppend(sOldValue);
                //Pfeil dazu
                oFS.bAppend(" -> ");
                //Neues Feld
                oFS.bAppend(sNewValue);
            }

            // Is empty when nothing was appended above.
            return oFS.sString;
        }

        /// <summary>
        /// Central setter for a case member. sPosMethodType is passed to SupportCasePos.gbNew,
        /// which uses it to choose the position type and description. The member is assigned only
        /// at the end, after the history position and any close or reopen step have succeeded. An
        /// exception or a failed close or reopen leaves the member at its old value.
        /// </summary>
        internal static bool gbChangeMember(ClientInfo oClientInfo, SupportCase oCase, string sMemberName, object oValue,
            string sPosMethodType)
        {
            // The comparison is on string forms, so an int 5 matches a stored "5" and the call
            // returns true with no position and no state handling.
            if (oCase.oMembers.get_sProp(sMemberName) == DataTypeFunctions.gsCStr(oValue))
                return true;

#pragma warning disable CatchAll // Catch-all Ausnahme-Handler gefunden
            try
            {
                // New cases get no history position; only changes to existing cases are recorded.
                if (!oCase.bNew)
                {
                    var oPos = new SupportCasePos();
                    if (!oPos.gbNew(oClientInfo, oCase, sPosMethodType))
                        throw new Exception("Fehler bei Setzen der Position!");

                    // Runs before the set_Prop at the end, so get_sProp still yields the old value
                    // for the comment.
                    oPos.oMembers.set_Prop("PosComment",
                        msGetChangeComment(oClientInfo, sMemberName, oCase.oMembers.get_sProp(sMemberName), oValue));

                    oCase.oPositions.bAdd(oPos);
                }
                //Bei Statusänderung ggf. auf Abgeschlossen setzen
                if (sMemberName == "CaseState")
                {
                    //1. Prüfe ob Status zum Abschließen des Supportfall + Abschlussbenachrichtigung
                    var lCompletionSupportCaseState = DataMethods.glGetDBValue(oClientInfo, "PropertyValue",
                        "tdSupportCaseGeneralProperties",
                        "PropertyName=" + DataTools.gsStr2Sql("CompletionSupportCaseState"));
                    var sCompletionSupportCaseClose = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue",
                        "tdSupportCaseGeneralProperties",
                        "PropertyName=" + DataTools.gsStr2Sql("CompletionSupportCaseClose"));

                    // For CaseState, oValue must be a boxed int, which gbChangeStatus supplies;
                    // any other type raises an InvalidCastException and ends in the catch block.
                    // Closing happens only when the new state equals the configured completion
                    // state, the close option is true and the case is not yet completed.
                    if (lCompletionSupportCaseState == (int) oValue && sCompletionSupportCaseClose.Equals(true) &&
                        string.IsNullOrEmpty(oCase.oMembers.get_sProp("CompletedDate")))
                    {
                        // Passing false makes gbClose join the current transaction without saving.
                        // Inside it, the nested gbChangeStatus reaches this method again, but
                        // CompletedDate is already set there, so this branch is not entered a
                        // second time.
                        if (!gbClose(oClientInfo, oCase, false))
                        {
                            return false;
                        }
                    }

                    //2. Prüfe ob Status zum Wiedereröffnen des Supportfall + Abschlussbenachrichtigung
                    var lReOpenSupportCaseState = DataMethods.glGetDBValue(oClientInfo, "PropertyValue",
                        "tdSupportCaseGeneralProperties",
                        "PropertyName=" + DataTools.gsStr2Sql("ReOpenSupportCaseState"), 0);
                    // Missing settings fall back to 0 and false here, so reopening is skipped when
                    // it is not configured.
                    var sReOpenSupportCase = DataMethods.gbGetDBValue(oClientInfo, "PropertyValue",
                        "tdSupportCaseGeneralProperties",
                        "PropertyName=" + DataTools.gsStr2Sql("ReOpenSupportCase"), false);

                    // Reopening requires a completed case, the mirror of the close condition
                    // above.
                    if (lReOpenSupportCaseState == (int) oValue && sReOpenSupportCase.Equals(true) &&
                        !string.IsNullOrEmpty(oCase.oMembers.get_sProp("CompletedDate")))
                    {
                        if (!gbReOpen(oClientInfo, oCase, false))
                        {
                            return false;
                        }
                    }
                }
                // Written only after every earlier step has succeeded.
                oCase.oMembers.set_Prop(sMemberName, oValue);
                return true;
            }
            catch (Exception e)
            {
                // Logs only to the system event log and does not add to oErrors. It rolls back
                // whatever transaction is open, including one begun by gbClose or gbReOpen.
                BasicFunctions.LogSysEvent(e.Message, "dorrador");
                if (oClientInfo.oDataConn.gbInTrans()) oClientInfo.oDataConn.gbRollbackTrans();
                return false;
            }
#pragma warning restore CatchAll // Catch-all Ausnahme-Handler gefunden
        }

        /// <summary>
        /// Each of these wrappers fixes a member name and a position method type for
        /// gbChangeMember. The method type selects the position type in SupportCasePos.gbNew.
        /// </summary>
        public static bool gbChangeStatus(ClientInfo oClientInfo, SupportCase oCase, int lCaseState)
        {
            return gbChangeMember(oClientInfo, oCase, "CaseState", lCaseState, "State");
        }

        public static bool gbChangeDepartment(ClientInfo oClientInfo, SupportCase oCase, int lDepartmentID)
        {
            return gbChangeMember(oClientInfo, oCase, "SupportDepartment", lDepartmentID, "Transfer");
        }

        public static bool gbChangeUser(ClientInfo oClientInfo, SupportCase oCase, string sUser)
        {
            return gbChangeMember(oClientInfo, oCase, "HandlingUser", sUser, "Assign");
        }

        public static bool gbChangePriority(ClientInfo oClientInfo, SupportCase oCase, int lPriorityID)
        {
            return gbChangeMember(oClientInfo, oCase, "CasePriority", lPriorityID, "Priority");
        }

        /// <summary>
        /// Overload that runs the close inside its own transaction and saves the case.
        /// </summary>
        public static bool gbClose(ClientInfo oClientInfo, SupportCase oCase)
        {
            return gbClose(oClientInfo, oCase, true);
        }

        /// <summary>
        /// Refuses an already closed case. When the CompletionSupportReply setting is true, it also
        /// refuses a case without a SupportReply; both refusals add an error and return false
        /// before any transaction. With bWithTrans false, the caller owns the transaction and the
        /// save, as gbChangeMember relies on.
        /// </summary>
        public static bool gbClose(ClientInfo oClientInfo, SupportCase oCase, bool bWithTrans)
        {
            //Check: Close?
            if (!string.IsNullOrEmpty(oCase.oMembers.get_sProp("CompletedDate")))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Dieser Supportfall ist bereits geschlossen!"));
                return false;
            }

            if (
                DataMethods.gbGetDBValue(oClientInfo, "PropertyValue",
                    "tdSupportCaseGeneralProperties",
                    "PropertyName=" + DataTools.gsStr2Sql("CompletionSupportReply"), false) &&
                string.IsNullOrEmpty(oCase.oMembers.get_sProp("SupportReply")))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es ist noch keine Antwort im Supportfall eingetragen!"));
                return false;
            }

#pragma warning disable CatchAll // Catch-all Ausnahme-Handler gefunden
            try
            {
                if (bWithTrans)
                {
                    if (!oClientInfo.oDataConn.gbBeginTrans())
                        throw new Exception("Supportfall (Transaktion) konnte nicht ausgeführt werden!");
                }

                // Set before the status change so the nested gbChangeMember sees the case as
                // completed and does not call gbClose again.
                oCase.oMembers.set_Prop("CompletedDate", DateTime.Now);

                var lCompletionSupportCaseState = DataMethods.glGetDBValue(oClientInfo, "PropertyValue",
                    "tdSupportCaseGeneralProperties",
                    "PropertyName=" + DataTools.gsStr2Sql("CompletionSupportCaseState"));
                // A configured state of 0 skips the status change and leaves only the date and the
                // position.
                if (lCompletionSupportCaseState != 0)
                {
                    if (!gbChangeStatus(oClientInfo, oCase, lCompletionSupportCaseState)) return false;
                }

                var oPos = new SupportCasePos();
                // The "Close" method name picks the position type; gbCreatePosition writes the
                // position, and its error text becomes the exception message.
                oPos.gbNew(oClientInfo, oCase, "Close");
                if (!SupportCasePosFunctions.gbCreatePosition(oClientInfo, oPos))
                    throw new Exception(oClientInfo.oErrors.sErrText());

                if (bWithTrans)
                {
                    if (!oCase.gbSave(oClientInfo))
                        throw new Exception(oClientInfo.oErrors.sErrText());
                }

                var oArgs = new DynamicObject();
                oArgs.set_Prop("Case", oCase);
                // Raised before the commit and inside the transaction; its result is not checked.
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "SupportCase", "Close", "", oArgs);
                if (bWithTrans)
                {
                    if (!oClientInfo.oDataConn.gbCommitTrans())
                        throw new Exception("Supportfall (Transaktion) konnte nicht ausgeführt werden!");
                }
                return true;
            }
            catch (Exception e)
            {
                // oErrors is cleared first, so after a failure it holds only this one translated
                // message.
                if (oClientInfo.oDataConn.gbInTrans())
                    oClientInfo.oDataConn.gbRollbackTrans();

                oClientInfo.oErrors.bClear();
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, e.Message));
                return false;
            }
#pragma warning restore CatchAll // Catch-all Ausnahme-Handler gefunden
        }

        /// <summary>
        /// Overload that runs the reopen inside its own transaction and saves the case.
        /// </summary>
        public static bool gbReOpen(ClientInfo oClientInfo, SupportCase oCase)
        {
            return gbReOpen(oClientInfo, oCase, true);
        }

        /// <summary>
        /// Mirrors gbClose: it requires a completed case and clears CompletedDate. It then sets the
        /// configured reopen state, writes a "ReOpen" position and, with its own transaction, saves
        /// with gbSave(oClientInfo, true) and commits.
        /// </summary>
        public static bool gbReOpen(ClientInfo oClientInfo, SupportCase oCase, bool bWithTrans)
        {
            //Check: ReOpen?
            if (string.IsNullOrEmpty(oCase.oMembers.get_sProp("CompletedDate")))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Dieser Supportfall ist noch aktiv!"));
                return false;
            }

#pragma warning disable CatchAll // Catch-all Ausnahme-Handler gefunden
            try
            {
                if (bWithTrans)
                {
                    if (!oClientInfo.oDataConn.gbBeginTrans())
                        throw new Exception("Supportfall (Transaktion) konnte nicht ausgeführt werden!");
                }

                // Cleared before the status change so the nested gbChangeMember sees the case as
                // active and does not call gbReOpen again.
                oCase.oMembers.set_Prop("CompletedDate", "");

                var lReOpenSupportCaseState = DataMethods.glGetDBValue(oClientInfo, "PropertyValue",
                    "tdSupportCaseGeneralProperties",
                    "PropertyName=" + DataTools.gsStr2Sql("ReOpenSupportCaseState"), 0);
                if (lReOpenSupportCaseState != 0)
                {
                    if (!gbChangeStatus(oClientInfo, oCase, lReOpenSupportCaseState))
                    {
                        // Rolls back the open transaction even when bWithTrans is false, so a
                        // transaction owned by the caller is also undone.
                        oClientInfo.oDataConn.gbRollbackTrans();
                        return false;
                    }
                }

                var oPos = new SupportCasePos();
                oPos.gbNew(oClientInfo, oCase, "ReOpen");
                if (!SupportCasePosFunctions.gbCreatePosition(oClientInfo, oPos))
                    throw new Exception(oClientInfo.oErrors.sErrText());

                if (bWithTrans)
                {
                    if (!oCase.gbSave(oClientInfo, true))
                        throw new Exception(oClientInfo.oErrors.sErrText());
                }

                var oArgs = new DynamicObject();
                oArgs.set_Prop("Case", oCase);
                // The event source here is "SupportCaseFunctions" with null as the third argument,
                // unlike the "SupportCase" source used by gbClose.
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "SupportCaseFunctions", "ReOpen", null, oArgs);
                if (bWithTrans)
                {
                    if (!oClientInfo.oDataConn.gbCommitTrans())
                        throw new Exception("Supportfall (Transaktion) konnte nicht ausgeführt werden!");
                }
                return true;
            }
            catch (Exception e)
            {
                if (oClientInfo.oDataConn.gbInTrans())
                    oClientInfo.oDataConn.gbRollbackTrans();

                oClientInfo.oErrors.bClear();
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, e.Message));
                return false;
            }
#pragma warning restore CatchAll // Catch-all Ausnahme-Handler gefunden
        }

        /// <summary>
        /// Refuses deletion while hiring-time rows exist for this case. It then deletes the case
        /// row and its dependent rows in one transaction.
        /// </summary>
        public static bool gbDelete(ClientInfo oClientInfo, int lCaseID)
        {
            //Check: Hirings?
            if (DataMethods.gbDBExists(oClientInfo, "EntryID", "tdHiringTimes", "EntityID = 7600 AND RecordID = " + lCaseID))
            {
                oClientInfo.oErrors.bClear();
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Zum Supportfall existieren Zeiterfassungen!"));
                return false;
            }

#pragma warning disable CatchAll // Catch-all Ausnahme-Handler gefunden
            try
            {
                if (!oClientInfo.oDataConn.gbBeginTrans())
                    throw new Exception("Supportfall (Transaktion) konnte nicht ausgeführt werden!");

                // Exactly one case row must be deleted. A missing case (0 rows) or more than one
                // row aborts the transaction; the row counts of the dependent deletes below are
                // ignored.
                if (DataMethods2.glDBDelete(oClientInfo, "tdSupportCases", "CaseID=" + lCaseID) != 1)
                    throw new Exception("Fehler beim Löschen des Supportfalls!");
                DataMethods2.glDBDelete(oClientInfo, "tdSupportCasePos", "CaseID=" + lCaseID);
                DataMethods2.glDBDelete(oClientInfo, "tdDocumentReferences", "TypeID=10 AND ReferenceID=" + lCaseID);
                DataMethods2.glDBDelete(oClientInfo, "tdHiringTimes", "EntityID=7600 AND RecordID=" + lCaseID);
                if (!(oClientInfo.oDataConn).gbCommitTrans())
                    throw new Exception("Supportfall (Transaktion) konnte nicht ausgeführt werden!");

                //Systemevent aufrufen falls AfterEvent Benutzeraktionen definiert
                var sError = "";
                // Raised after the commit, so a failing event cannot undo the deletion. Its error
                // is only logged, and only when it has text; the method still returns true.
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "SupportCase", "Delete", Convert.ToString(lCaseID), null, ref sError) 
                    && sError.bIsNotNullOrEmpty())
                    oClientInfo.LogSysEvent(sError);
  
                return true;
            }
            catch (Exception e)
            {
                if (oClientInfo.oDataConn.gbInTrans())
                    oClientInfo.oDataConn.gbRollbackTrans();

                oClientInfo.oErrors.bClear();
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, e.Message));
                return false;
            }
#pragma warning restore CatchAll // Catch-all Ausnahme-Handler gefunden
        }

        /// <summary>
        /// Stores each link in both directions. Linking 10 with 20 inserts the rows (10,20) and
        /// (20,10). Only the (CaseID, LinkCaseID) row is checked, and the result is true whatever
        /// the inserts return.
        /// </summary>
        public static bool gbSetLink(ClientInfo oClientInfo, int lCaseID, int lLinkedCaseID)
        {
            string sClause;
            sClause = "CaseID=" + lCaseID;
            sClause = DataTools.gsClauseAnd(sClause, "LinkCaseID=" + lLinkedCaseID);

            //Check if link exists
            if (!DataMethods.gbDBExists(oClientInfo, "LinkCaseID", "tdSupportCaseLinks", sClause))
            {
                //Insert link
                var sSQL = "INSERT tdSupportCaseLinks(CaseID,LinkCaseID)VALUES($01,$02)";
                var lRet = string.Empty;
                // lRet holds the finished SQL text; the same template is filled a second time with
                // the IDs swapped.
                lRet = StringFunctions.Replace(sSQL, "$01", lCaseID);
                lRet = StringFunctions.Replace(lRet, "$02", lLinkedCaseID);

                DataMethods2.glDBExecute(oClientInfo, lRet);

                lRet = StringFunctions.Replace(sSQL, "$01", lLinkedCaseID);
                lRet = StringFunctions.Replace(lRet, "$02", lCaseID);

                DataMethods2.glDBExecute(oClientInfo, lRet);
            }
            return true;
        }

        /// <summary>
        /// Removes both directions of a link, matching gbSetLink; it returns true whether or not
        /// rows existed.
        /// </summary>
        public static bool gbDeleteLink(ClientInfo oClientInfo, int lCaseID, int lLinkedCaseID)
        {
            string sClause;
            sClause = "CaseID=" + lCaseID;
            sClause = DataTools.gsClauseAnd(sClause, "LinkCaseID=" + lLinkedCaseID);

            DataMethods2.glDBDelete(oClientInfo, "tdSupportCaseLinks", sClause);

            sClause = "CaseID=" + lLinkedCaseID;
            sClause = DataTools.gsClauseAnd(sClause, "LinkCaseID=" + lCaseID);

            DataMethods2.glDBDelete(oClientInfo, "tdSupportCaseLinks", sClause);

            return true;
        }

        /// <summary>
        /// Loads the case and saves it again without changing any member. Only a load failure adds
        /// an error message here.
        /// </summary>
        public static bool gbSetChanged(ClientInfo oClientInfo, int lCaseID)
        {
            var oCase = new SupportCase();
            if (!oCase.gbLoad(oClientInfo, lCaseID, true))
            {
                oClientInfo.oErrors.bAdd(
                    Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln des Supportfalls!"));
                return false;
            }

            if (!oCase.gbSave(oClientInfo, true)) return false;
            return true;
        }

        /// <summary>
        /// Toggles one category assignment. Calling it twice with case 7 and category 3 first
        /// inserts (7,3), then deletes it. On an exception the translated message is added without
        /// clearing oErrors.
        /// </summary>
        public static bool gbChangeMyCategory(ClientInfo oClientInfo, int lCaseID, int lMyCategoryID)
        {
#pragma warning disable CatchAll // Catch-all Ausnahme-Handler gefunden
            try
            {
                var sClause = "CaseID=" + lCaseID + " AND MyCategoryID=" + lMyCategoryID;

                //Wenn schon vorhanden Zuordnung löschen sonst anlegen.
                if (DataMethods.gbDBExists(oClientInfo, "MyCategoryID", "tdSupportCaseAssignCategories", sClause))
                    DataMethods2.glDBDelete(oClientInfo, "tdSupportCaseAssignCategories", sClause);
                else
                {
                    var sSQL = "INSERT tdSupportCaseAssignCategories(CaseID,MyCategoryID)VALUES($01,$02)";
                    sSQL = StringFunctions.Replace(sSQL, "$01", lCaseID);
                    sSQL = StringFunctions.Replace(sSQL, "$02", lMyCategoryID);

                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                }
                return true;
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, e.Message));
                return false;
            }
#pragma warning restore CatchAll // Catch-all Ausnahme-Handler gefunden
        }

        public static bool gbDeleteMyCategories(ClientInfo oClientInfo, int lCaseID)
        {
            var sSQL = "DELETE FROM tdSupportCaseAssignCategories " +
                       "FROM tdSupportCaseAssignCategories ac " +
                       "INNER JOIN tdSupportMyCategories mc ON mc.CategoryID=ac.MyCategoryID " +
                       "WHERE mc.Owner=@Owner AND ac.CaseID=" + lCaseID;

            DataMethods2.glDBExecutePQ(oClientInfo, sSQL, new QueryParams("Owner", oClientInfo.oClientProperties.sCurrentUser));
            return true;
        }

        /// <summary>
        /// Same delete as gbDeleteMyCategories, but for categories whose Owner is '*'.
        /// </summary>
        public static bool gbDeleteCategories(ClientInfo oClientInfo, int lCaseID)
        {
            var sSQL = "DELETE FROM tdSupportCaseAssignCategories " +
                       "FROM tdSupportCaseAssignCategories ac " +
                       "INNER JOIN tdSupportMyCategories mc ON mc.CategoryID=ac.MyCategoryID " +
                       "WHERE mc.Owner='*' AND ac.CaseID=" + lCaseID;

            DataMethods2.glDBExecute(oClientInfo, sSQL);
            return true;
        }

        public static bool gbRaiseWorkflowNewEvent(ClientInfo oClientInfo, int lCaseID)
        {
            return mbRaiseWorkflowEvent(oClientInfo, lCaseID, 2000);
        }

        public static bool gbRaiseWorkflowChangeEvent(ClientInfo oClientInfo, int lCaseID)
        {
            return mbRaiseWorkflowEvent(oClientInfo, lCaseID, 2050);
        }

        /// <summary>
        /// Loads the full case row and returns false when it does not exist. Every column is copied
        /// into the event arguments, and EntityName and RecordID are added. The arguments go by
        /// ref, so the workflow call may replace oArgs; its result is returned.
        /// </summary>
        private static bool mbRaiseWorkflowEvent(ClientInfo oClientInfo, int lCaseID, int lEventID)
        {
            var oRS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdSupportCases", "CaseID=" + lCaseID);
            if (oRS.EOF) return false;

            var oArgs = new DynamicObject();
            DynamicObjectTools.gbInit(oArgs, oRS);
            oArgs.set_Prop("EntityName", "SupportCases");
            oArgs.set_Prop("RecordID", lCaseID);

            return WorkflowEvents.gbRaiseWorkflowEvent(oClientInfo, lEventID, ref oArgs);
        }

        /// <summary>
        /// Copies the address's values for attributes defined on both the address entity and the
        /// case entity into the case's tdAttributeValues row. The row is created first if it is
        /// missing. Nothing happens when AddressID is 0 or less, when no shared attributes exist or
        /// when the address has no values row; these cases still return true.
        /// </summary>
        public static bool gbSetAttributes(ClientInfo oClientInfo, SupportCase oSupportCase)
        {
#pragma warning disable CatchAll // Catch-all Ausnahme-Handler gefunden
            try
            {
                var lAddressID = oSupportCase.oMembers.get_lProp("AddressID");

                //Attribute des Kunden ermitteln
                if (lAddressID > 0)
                {
                    var sAttribute = "";
                    var rs = DataMethods.grsGetDBRecordset(oClientInfo, "AttributeName", "tdAttributeTargets",
                                    "AttributeEntity = 1000 AND AttributeName IN (SELECT AttributeName FROM tdAttributeTargets WHERE AttributeEntity = 7600)");
                    if (!rs.EOF)
                    {
                        while (!rs.EOF)
                        {
                            // The comma goes only between names. Shared attributes "Color" and
                            // "Size" give the column list "Attr_Color,Attr_Size".
                            if (sAttribute.Length > 0) { sAttribute += ","; }
                            sAttribute = sAttribute + "Attr_" + rs["AttributeName"].sValue;
                            rs.MoveNext();
                        }
                        rs.Close();

                        var rsAttribute = DataMethods.grsGetDBRecordset(oClientInfo, sAttribute, "tdAttributeValues",
                            "EntityID=1000" + 
                            " AND RecordID=" + lAddressID);

                        //Attribute des Kunden den Supportfall setzen
                        if (!rsAttribute.EOF)
                        {
                            var sSql = "";
                            // Turns each address value into a SET item, giving for example
                            // "Attr_Color=<value>,Attr_Size=<value>", with each value converted by
                            // gs2Sql.
                            foreach (Field oField in rsAttribute.Fields)
                            {
                                if (sSql.Length > 0) { sSql += ","; }
                                sSql = sSql + oField.Name + "=" + oField.sValue.gs2Sql();
                            }
                            // The case must already carry its CaseID, because the copied row is
                            // keyed by it.
                            var lSupportCaseID = oSupportCase.oMembers.get_lProp("CaseID");
                            //Eintrag tdAttributeValues duplizieren
                            if (!DataMethods.gbDBExists(oClientInfo, "RecordID", "tdAttributeValues",
                                "EntityID=7600" +
                                " AND RecordID=" + lSupportCaseID))
                            {
                                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdAttributeValues (RecordID,EntityID)" +
                                    "  VALUES (" + lSupportCaseID + "," +
                                    "7600)");

                            }

                            //Update tdAttributeValues
                            DataMethods2.glDBUpdate(oClientInfo, "tdAttributeValues", sSql,
                                "EntityID=7600" +
                                " AND RecordID=" + lSupportCaseID);
                        }

                        rsAttribute.Close();
                    }
                }
                return true;

            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent("Fehler bei SupportCaseFunctions.gbSetAttributes: " + ex.Message);
                return false;
            }
#pragma warning restore CatchAll // Catch-all Ausnahme-Handler gefunden
        }

    }
}
