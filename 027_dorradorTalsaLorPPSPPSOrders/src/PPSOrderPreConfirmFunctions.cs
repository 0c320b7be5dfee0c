/*
 * Stages pre-confirmation time entries per user in the temporary table tsTempPPSPreConfirmTimes
 * and later copies them into tdPPSPreConfirmTimes. The create and change paths walk an order's
 * position tree recursively and add one staged row per position time through glAddNewTimeEntry,
 * which skips rows that already exist. Staged rows are always filtered by the current user's
 * initials, so each user works on a separate set. Entries are created first with zero values;
 * gbSubmitPPSOrderConfirmEntries then copies rows whose base time is non-zero and flags the order
 * state. The clear methods remove staged rows for an order and, optionally, its suborders.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{

    /// <summary>
    /// Static helpers with no shared state. Failures are reported by returning false or 0; caught
    /// exceptions add a translated message to oErrors first.
    /// </summary>
    public class PPSOrderPreConfirmFunctions
    {
        #region PPS PreConfirmation (Vorabmeldungen) auf/abbauen
        /// <summary>
        /// Methode um Zeitbuchungen bei der Zeiterfassung anzulegen
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="lPPSOrderPosID"></param>
        /// <returns></returns>
        public static bool gbCreatePPSOrderPreConfirmEntries(ClientInfo oclientinfo, int lPPSOrderID, int lPPSOrderPosID)
        {
            try
            {
                PPSOrder oOrder = new PPSOrder();
                PPSOrderPos oPos = new PPSOrderPos();
                // A position ID of 0 means the whole order: its top-level positions are walked
                // with a null position, so only the recursion runs at that level. Otherwise one
                // position and its subtree are processed, including the position's own times.
                if (lPPSOrderPosID == 0)
                {
                    if (!oOrder.bLoad(oclientinfo, lPPSOrderID, false, true))
                    {
                        return false;
                    }
                    // Staged rows are not cleared first; because glAddNewTimeEntry returns the
                    // existing row for an identical key, a repeated call keeps earlier values
                    // instead of resetting them.
                    if (!mbCreateTimeEntries(oclientinfo, lPPSOrderID, null, oOrder.oPositions)) return false;
                }
                else
                {
                    if (!oPos.bLoad(oclientinfo, lPPSOrderPosID, true))
                    {
                        return false;
                    }
                    if (!mbCreateTimeEntries(oclientinfo, lPPSOrderID, oPos, oPos.oPositions)) return false;
                }
                return true;
            }
            catch (Exception e)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Erzeugen der Vorabmeldungen ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// clear all confirm times for a specified order
        /// </summary>
        /// <param name="oclientinfo">current clientinfo</param>
        /// <param name="lPPSOrderID">Order</param>
        /// <returns></returns>
        public static bool gbClearPPSOrderConfirmEntries(ClientInfo oclientinfo, int lPPSOrderID)
        {
            // Convenience overload that also clears the direct suborders.
            return gbClearPPSOrderConfirmEntries(oclientinfo, lPPSOrderID, true);
        }

        /// <summary>
        /// clear all confirm times for a specified order
        /// </summary>
        /// <param name="oclientinfo">current clientinfo</param>
        /// <param name="lPPSOrderID">Order</param>
        /// <param name="bClearSubOrders">whether suborders should also be processed</param>
        /// <returns></returns>
        public static bool gbClearPPSOrderConfirmEntries(ClientInfo oclientinfo, int lPPSOrderID, bool bClearSubOrders)
        {
            try
            {
                // The main order is cleared first; if that fails, no suborder is touched.
                if (!mbDeleteTimeEntries(oclientinfo, lPPSOrderID)) return false;
                if (bClearSubOrders)
                {
                    // Only orders whose MainPPSOrderID equals this order are visited. The loop
                    // does not recurse from them, and it stops at the first failed delete, leaving
                    // later suborders untouched.
                    Recordset ors = DataMethods.grsGetDBRecordset(oclientinfo, "PPSOrderID", "tdPPSOrders",
                                      "MainPPSOrderID=" + lPPSOrderID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    while (!ors.EOF)
                    {
                        if (!mbDeleteTimeEntries(oclientinfo, ors.get_Item("PPSOrderID").lValue)) return false;
                        ors.MoveNext();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Löschen der Vorabmeldungen ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Methode um Zeitbuchungen bei der Zeiterfassung anzulegen
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="lPPSOrderPosID"></param>
        /// <returns></returns>
        public static bool gbCreateChangeConfirmEntries(ClientInfo oclientinfo, int lPPSOrderID, int lPPSOrderPosID)
        {
            try
            {
                PPSOrder oOrder = new PPSOrder();
                PPSOrderPos oPos = new PPSOrderPos();
                PPSOrderPos oConfirm = new PPSOrderPos();
                // This deletes the current user's staged rows for the whole order, not just for
                // this position. Afterwards only the given position's subtree is rebuilt, so
                // staged rows for the order's other positions are gone after this call.
                if (!mbDeleteTimeEntries(oclientinfo, lPPSOrderID)) return false;
                if (!oPos.bLoad(oclientinfo, lPPSOrderPosID, true))
                {
                    return false;
                }
                // Unlike the create path, this adds entries only for work-process positions and
                // does not consult bShowConfirm.
                if (!mbCreateChangeTimeEntries(oclientinfo, lPPSOrderID, oPos, oPos.oPositions)) return false;
                return true;
            }
            catch (Exception e)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Erzeugen der Vorabmeldungen ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Methode um Zeitbuchungen bei der Zeiterfassung anzulegen
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="lPPSOrderPosID"></param>
        /// <returns></returns>
        public static bool gbSubmitPPSOrderConfirmEntries(ClientInfo oclientinfo, int lPPSOrderID, int lPPSOrderPosID)
        {
            try
            {
                // The state flag is updated only after the copy into tdPPSPreConfirmTimes
                // succeeded.
                if (!gbSaveTimes(oclientinfo, lPPSOrderID, lPPSOrderPosID))
                {
                    return false;
                }

                // The update to -1 runs only when a state row with State4=0 exists for the order;
                // the update itself is keyed on PPSOrderID alone.
                if (DataMethods.gbDBExists(oclientinfo, "State4", "tdPPSOrderStates", "State4=0 AND PPSOrderID=" + lPPSOrderID, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    DataMethods2.glDBUpdate(oclientinfo, "tdPPSOrderStates", "State4=-1", "PPSOrderID=" + lPPSOrderID);

                return true;
            }
            catch (Exception e)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Speichern der Vorabmeldungen ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Methode um Zeitbuchungen bei der Zeiterfassung anzulegen
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="lPPSOrderPosID"></param>
        /// <returns></returns>
        public static bool gbDeletePPSOrderConfirmEntries(ClientInfo oclientinfo, int lPPSOrderID, int lPPSOrderPosID)
        {
            try
            {
                if (!gbDeleteTimes(oclientinfo, lPPSOrderID, lPPSOrderPosID))
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Löschen der Vorabmeldungen ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// fügt einen neuen Zeit-Eintrag in die Dateien für die Endrückmeldung ein
        /// </summary>
        /// <param name="oClientInfo">Clientinfo</param>
        /// <param name="lPPSOrderID">PPSOrderID</param>
        /// <param name="lPPSOrderPosID">PPSOrderPosID</param>
        /// <param name="lPPSOrderPosTimeID">PPSOrderPosTimeID</param>
        /// <param name="lResourceID">ResourceID</param>
        /// <param name="lTimeTypeID">ID des zugehörigen Zeit-Typs (Rüstzeit / Durchführungszeit)</param>
        /// <param name="cTimeValue">Wert der Zeit</param>
        /// <param name="sTimeUnit">TimeUnit der Zeit</param>
        /// <param name="cBaseTimeValue">Wert in der Basismengeneinheit der Arbeitszeit</param>
        /// <returns>ID des Zeit-Eintrags (TempPPSPreConfirmTimeID) in tsTempPPSPreConfirmTimes</returns>
        public static int glAddNewTimeEntry(ClientInfo oClientInfo, int lPPSOrderID, int lPPSOrderPosID, int lPPSOrderPosTimeID, int lResourceID, int lTimeTypeID, decimal cTimeValue, string sTimeUnit, decimal cBaseTimeValue)
        {
            try
            {
                // The order, position and time type must be non-zero. ResourceID and
                // PPSOrderPosTimeID may be 0 and are stored as given.
                if (lPPSOrderID == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Zeiterfassungsposition wurde kein Produktionsauftrag übergeben."));
                    return 0;
                }
                if (lPPSOrderPosID == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Zeiterfassungsposition wurde keine Auftragsposition übergeben."));
                    return 0;
                }
                if (lTimeTypeID == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Zeiterfassungsposition wurde kein Zeittyp übergeben."));
                    return 0;
                }

                // Prüfen, ob der Eintrag schon besteht
                QueryParams parms = new QueryParams("UserInitials", oClientInfo.oClientProperties.sCurrentUser);
                // The duplicate check key is user, order, position and position time. Resource,
                // time type and values are not part of it.
                parms.AddParamInt("PPSOrderID", lPPSOrderID);
                parms.AddParamInt("PPSOrderPosID", lPPSOrderPosID);
                parms.AddParamInt("PPSOrderPosTimeID", lPPSOrderPosTimeID);

                int lID = DataMethods.glGetDBValuePQ(oClientInfo, 
                    "TempPPSPreConfirmTimeID", "tsTempPPSPreConfirmTimes",
                    "UserInitials=@UserInitials AND PPSOrderID=@PPSOrderID AND PPSOrderPosID=@PPSOrderPosID AND PPSOrderPosTimeID=@PPSOrderPosTimeID",
                    parms);

                // If a row already exists, its ID is returned unchanged and the passed values are
                // not written. For example, a second call for the same position time returns the
                // first call's ID.
                if (lID == 0)
                {
                    // Vorabmeldung in die eigentliche Zeitenerfassung notieren
                    lID = RecordID.glGetNextRecordID(oClientInfo, "tsTempPPSPreConfirmTimes");

                    String cStatement;
                    // Each placeholder ends in "$", so replacing "$1$" cannot alter "$10$" or
                    // "$11$". Strings are quoted through gsStr2Sql, decimals are formatted with
                    // DataTypeFunctions.Str, and integers are inserted directly.
                    cStatement = "INSERT tsTempPPSPreConfirmTimes(UserInitials,TempPPSPreConfirmTimeID,PPSOrderID,PPSOrderPosID,PPSOrderPosTimeID,ResourceID,TimeTypeID,TimeValue,TimeUnit,BaseTimeValue,BaseTimeUnit)" +
                                    " VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$,$10$,$11$)";
                    cStatement = StringFunctions.Replace(cStatement, "$1$", DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), true);
                    cStatement = StringFunctions.Replace(cStatement, "$2$", lID, true);
                    cStatement = StringFunctions.Replace(cStatement, "$3$", lPPSOrderID, true);
                    cStatement = StringFunctions.Replace(cStatement, "$4$", lPPSOrderPosID, true);
                    cStatement = StringFunctions.Replace(cStatement, "$5$", lPPSOrderPosTimeID, true);
                    cStatement = StringFunctions.Replace(cStatement, "$6$", lResourceID, true);
                    cStatement = StringFunctions.Replace(cStatement, "$7$", lTimeTypeID, true);
                    cStatement = StringFunctions.Replace(cStatement, "$8$", DataTypeFunctions.Str(cTimeValue), true);
                    cStatement = StringFunctions.Replace(cStatement, "$9$", DataTools.gsStr2Sql(sTimeUnit), true);
                    cStatement = StringFunctions.Replace(cStatement, "$10$", DataTypeFunctions.Str(cBaseTimeValue), true);
                    // The base time unit column always receives the literal 's', whatever
                    // sTimeUnit is.
                    cStatement = StringFunctions.Replace(cStatement, "$11$", "'s'", true);
                    DataMethods2.glDBExecute(oClientInfo, cStatement);
                }
                // Returns the new or existing ID; 0 means a validation failure or a caught
                // exception.
                return lID;
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Vorabmeldungen ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Deletes one staged row, and only if it belongs to the current user. It returns true even
        /// when no row matched.
        /// </summary>
        public static bool gbDeleteTimeEntry(ClientInfo oClientInfo, int lTempPPSPreConfirmTimeID)
        {
            try
            {
                DataMethods2.glDBDelete(oClientInfo, "tsTempPPSPreConfirmTimes", "UserInitials=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " and TempPPSPreConfirmTimeID=" + lTempPPSPreConfirmTimeID);
                return true;
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Löschen einer alten Vorabmeldung ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Methode zum Bearbeiten der letztlichen Zeitbuchungen
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="lPPSOrderPosID"></param>
        /// <returns>boolisch</returns>
        public static bool gbSaveTimes(ClientInfo oclientinfo, int lPPSOrderID, int lPPSOrderPosID)
        {
            Recordset ors;

            DynamicObject oDynamic;
            String cFields = "";
            String cValues = "";
            String cCondition;

            try
            {
                int lPPSPreConfirmTimeID;
                String cStatement;

                // The filter always holds the order and the current user; the position is added
                // only when non-zero. For example, (42, 7) yields "PPSOrderID=42 and
                // PPSOrderPosID=7 and UserInitials=…", while (42, 0) covers every position of
                // order 42.
                cCondition = "PPSOrderID=" + lPPSOrderID;
                if (lPPSOrderPosID != 0)
                    cCondition = cCondition + " and PPSOrderPosID=" + lPPSOrderPosID;
                cCondition = cCondition + " and UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser);

                // das ist die Tabelle mit den endgültigen Zeitdaten (Metadaten)
                Recordset ors1 = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdPPSPreConfirmTimes", "1=2", "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                // hier sind/waren die temporären Daten
                ors = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tsTempPPSPreConfirmTimes", cCondition, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                while (!ors.EOF)
                {
                    // kein Insert bei leerer Arbeitszeit!!!
                    if (ors.get_Item("BaseTimeValue").cValue != 0)
                    {
                        #region fill Datatable for insert
                        // cFields and cValues are passed by ref and built anew for each row, so
                        // they must be reset here.
                        cValues = "";
                        cFields = "";
                        lPPSPreConfirmTimeID = RecordID.glGetNextRecordID(oclientinfo, "tdPPSPreConfirmTimes");

                        oDynamic = new DynamicObject();
                        // All columns of the staged row are copied first, then the new ID, the
                        // user and the current time override their fields.
                        DynamicObjectTools.gbInit(oDynamic, ors);
                        oDynamic.set_Prop("PPSOrderPosTimePreConfirmID", lPPSPreConfirmTimeID);
                        oDynamic.set_Prop("PreConfirmUser", oclientinfo.oClientProperties.sCurrentUser);
                        oDynamic.set_Prop("PreConfirmDate", (DateTime.Now));
                        DynamicObjectTools.gbBuildInsertExpression(oclientinfo, oDynamic, ors1, "", ref cFields, ref cValues);

                        cStatement = "INSERT tdPPSPreConfirmTimes(" + cFields + ") VALUES(" + cValues + ")";
                        DataMethods2.glDBExecute(oclientinfo, cStatement);
                        #endregion
                    }
                    ors.MoveNext();
                }

                // Staged rows are not deleted here; they remain until one of the clear or delete
                // methods removes them.
                return true;

            }
            catch (Exception e)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Speichern der Vorabmeldungen (Zeiten) ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Methode zum Löschen der "alten" PreConfirm-Zeitdaten
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="lPPSOrderPosID"></param>
        /// <returns></returns>
        public static bool gbDeleteTimes(ClientInfo oclientinfo, int lPPSOrderID, int lPPSOrderPosID)
        {
            try
            {
                // Deletes by position only, across all users and orders. Rows for other positions
                // of the same order stay.
                DataMethods2.glDBDelete(oclientinfo, "tdPPSPreConfirmTimes",
                    "PPSOrderPosID=" + lPPSOrderPosID);
                return true;
            }
            catch (Exception e)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Löschen der Vorabmeldungen (Zeiten) ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }

        #endregion

        #region Subfunktions

        /// <summary>
        /// Methode zum Löschen der "alten" (temporären) PreConfirm-Zeitdaten
        /// </summary>
        /// <param name="oclientinfo">Clientinfo</param>
        /// <param name="lPPSOrderID"></param>
        /// <returns></returns>
        private static bool mbDeleteTimeEntries(ClientInfo oclientinfo, int lPPSOrderID)
        {
            try
            {
                // Removes the current user's staged rows for every position of the order, but
                // nothing of other users.
                DataMethods2.glDBDelete(oclientinfo, "tsTempPPSPreConfirmTimes", "UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser) + " and PPSOrderID=" + lPPSOrderID);
                return true;
            }
            catch (Exception e)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Löschen der alten Vorabmeldungen ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Methode zum Einfügen der Zeitdaten in die "temporäre Tabelle"
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="oPos"></param>
        /// <param name="oPositions"></param>
        /// <returns>boolisch</returns>
        private static bool mbCreateTimeEntries(ClientInfo oClientInfo, int lPPSOrderID, PPSOrderPos oPos, PPSOrderPositions oPositions)
        {
            try
            {
                int lPreConfirmID;
                decimal cMinConfirmTime;
                // Both values stay 0, so every staged row starts with a zero time and a zero base
                // time. gbSaveTimes later ignores rows whose base time is still 0.
                cMinConfirmTime = 0M; // Gibts momentan noch nicht

                decimal cConfirmTime;
                cConfirmTime = 0M;

                // A null position comes from the order-level call; only the subposition loop below
                // runs.
                if (oPos != null)
                {
                    // Prüfen, ob der Auftrag auch dazu da ist, Rückmeldungen auf Ebene der Materialdatenmeldungen einzugeben
                    if (!oPos.bShowConfirm(oClientInfo))
                    {
                        return true;
                    }
                    // Reload Times (Just to be sure they are all there)
                    if(!oPos.bLoadTimes(oClientInfo))
                    {
                        return false;
                    }

                    // The config ID is read from the order for each position and is 0 when no
                    // order row matches. It selects which PPS property set supplies the default
                    // time unit.
                    int lPPSOrderConfigID = DataMethods.glGetDBValue(oClientInfo, "PPSOrderConfigID", "tdPPSOrders", "PPSOrderID=" + lPPSOrderID,0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    string sDefaultTimeUnit = PPSOrderFunctions.gsGetPPSProperty(oClientInfo, "DefaultWorkprocessTimeConfirmUnit", "",lPPSOrderConfigID);

                    foreach (PPSOrderPosTime oTime in oPos.oTimes)
                    {
                        // A time without a resource takes the resource of the work plan position
                        // with the same position time ID. The change is made on the in-memory time
                        // only and is not saved here.
                        if (oTime.oMember.get_lProp("ResourceID") == 0)
                            oTime.oMember.set_Prop("ResourceID", DataMethods.glGetDBValue(oClientInfo, "ResourceID", "tdPPSOrderWorkplanPositions", "PPSOrderPosTimeID=" + oTime.oMember.get_lProp("PPSOrderPosTimeID"), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient));

                        // A non-empty default unit replaces the time's own unit. An empty property
                        // keeps the unit already on the time.
                        if (!string.IsNullOrEmpty(sDefaultTimeUnit) && sDefaultTimeUnit != oTime.oMember.get_sProp("TimeUnit"))
                        {
                            oTime.oMember.set_Prop("TimeUnit", sDefaultTimeUnit);
                        }

                        lPreConfirmID = glAddNewTimeEntry(oClientInfo, lPPSOrderID, oPos.oMember.get_lProp("PPSOrderPosID"), oTime.oMember.get_lProp("PPSOrderPosTimeID"), oTime.oMember.get_lProp("ResourceID"), oTime.oMember.get_lProp("TimeTypeID"), cMinConfirmTime, oTime.oMember.get_sProp("TimeUnit"), cConfirmTime);
                        // glAddNewTimeEntry returns 0 only on a validation failure or an
                        // exception, so any such case stops the recursion.
                        if (lPreConfirmID == 0) return false;
                    }
                }

                // Depth-first: each child's own times are staged before its children are visited.
                // The first failure returns false up the call chain.
                foreach (PPSOrderPos oPreConfirm in oPositions)
                {
                    if (!mbCreateTimeEntries(oClientInfo,lPPSOrderID, oPreConfirm, oPreConfirm.oPositions)) return false;
                }
                return true;
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Erzeugen der Vorabmeldungen ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Methode zum Einfügen der Zeitdaten in die "temporäre Tabelle"
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPPSOrderID"></param>
        /// <param name="oPos"></param>
        /// <param name="oPositions"></param>
        /// <returns>boolisch</returns>
        private static bool mbCreateChangeTimeEntries(ClientInfo oClientInfo, int lPPSOrderID, PPSOrderPos oPos, PPSOrderPositions oPositions)
        {
            try
            {
                int lPreConfirmID;
                decimal cMinConfirmTime;
                cMinConfirmTime = 0M; // Gibts momentan noch nicht

                decimal cConfirmTime;
                cConfirmTime = 0M;

                // Unlike mbCreateTimeEntries, a null position is treated as an error, so this path
                // needs a loaded position at every level.
                if (oPos == null)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Erzeugen der Vorabmeldungen ist ein unbekannter Fehler aufgeteten:"));
                    return false;
                }

                // Times are loaded for every position, even when the type check below then adds
                // nothing.
                if (!oPos.bLoadTimes(oClientInfo)) return false;
                // Only work-process positions get entries. There is no resource lookup and no
                // default unit, so the time's own ResourceID and TimeUnit are staged as loaded.
                if (oPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
                {
                    foreach (PPSOrderPosTime oTime in oPos.oTimes)
                    {
                        lPreConfirmID = glAddNewTimeEntry(oClientInfo, lPPSOrderID, oPos.oMember.get_lProp("PPSOrderPosID"), oTime.oMember.get_lProp("PPSOrderPosTimeID"), oTime.oMember.get_lProp("ResourceID"), oTime.oMember.get_lProp("TimeTypeID"), cMinConfirmTime, oTime.oMember.get_sProp("TimeUnit"), cConfirmTime);
                        if (lPreConfirmID == 0) return false;
                    }
                }

                // The recursion visits all subpositions regardless of type, so work processes
                // below other position types are still staged.
                foreach (PPSOrderPos oPreConfirm in oPositions)
                {
                    if (!mbCreateChangeTimeEntries(oClientInfo,lPPSOrderID, oPreConfirm, oPreConfirm.oPositions)) return false;
                }
                return true;
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Erzeugen der Vorabmeldungen ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }
        #endregion
    }
}
