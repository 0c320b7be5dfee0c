/*
 * Moves the asset postings of one booking period into the accounting journal as posting positions
 * of a booking session, one item at a time, and reports how many succeeded. bOpenServerProcess
 * checks the period and the configured journal, finds or creates the session, and resets the run
 * counters in ClientValues. bGetItemList picks the untransferred postings that the client also
 * selected, and bOpenBatch hands the session id to the batch. bProcessItem builds and saves one
 * SessionPos per posting and links it back, and bCloseServerProcess writes the summary and drops
 * the session if nothing was transferred. The methods share state only through ClientValues keys,
 * so bOpenServerProcess has to run before the others.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.TalsaLor.Accounting.Main;
using static dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Accounting.Assets
{
    /// <summary>
    /// Checks that stop the run add a translated message to oClientInfo.oErrors and return false.
    /// </summary>
    public class AssetBookingTransfer: IServerProcess
    {
        public Boolean bOpenServerProcess(ClientInfo oClientInfo, String sParams)
        {
            // sParams is read as semicolon-separated parts, and only the first part, the booking
            // period number, is used here; a value that converts to 0 is rejected below.
            String[] slParams = StringFunctions.Split(sParams, ";");
            Int32 lBookingPeriod = DataTypeFunctions.glCInt(slParams[0]);

            // ##############################
            // Parameter prüfen/einlesen
            // ##############################

            if (lBookingPeriod == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler bei der Parameterübergabe."));
                return false;
            }

            // ##############################
            // BookingPeriod-Sperre prüfen: Abbruch falls gesperrt
            // ##############################

            if (Period.gbPeriodLocked(oClientInfo, lBookingPeriod))
            {
                // Locked and closed periods are both refused before any session exists, so a
                // rejected run leaves nothing behind in tdBookingSessions.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchungsperiode ist gesperrt."));
                return false;
            }

            // ##############################
            // BookingPeriod-Abschluss prüfen: Abbruch falls abgeschlossen
            // ##############################

            if (Period.gbPeriodClosed(oClientInfo, lBookingPeriod))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Die Buchungsperiode ist bereits abgeschlossen."));
                return false;
            }

            // ##############################
            // Buchungsjournal für Übergabe überprüfen: Abbruch falls nicht gesetzt
            // ##############################

            Int32 lBookingJournalID = GeneralProperties.glGetGeneralProperty(oClientInfo, "AssetBookingJournalID", null, 0, 0);
            // The target journal comes from the general property AssetBookingJournalID, where the
            // default 0 counts as not configured. The journal is part of the session lookup below,
            // so changing the setting makes later runs use a different session.
            if (lBookingJournalID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte konfigurieren Sie das Buchungsjournal für die Übergabe."));
                return false;
            }

            // ##############################
            // Sitzung anlegen oder die bereits angelegte Sitzung finden
            // ##############################

            String sNewSessionDesc = Dictionary.gsTranslate(oClientInfo, "Buchungsübergabe Anlagen") + " " + Period.gsGetPeriodCaption(oClientInfo, lBookingPeriod);
            // The description is cut to its first 100 characters before the lookup below compares
            // it with SessionDesc.
            sNewSessionDesc = StringFunctions.Left(sNewSessionDesc, 100);

            // An existing session is reused only if it is open (IsFixed=0), has the asset-transfer
            // type, and matches the journal, period, division, current user and description.
            // Repeated runs by the same user for the same period therefore add positions to one
            // session. User name and description are quoted through gsStr2Sql, while the numeric
            // parts are concatenated directly.
            String sSessionSql = "IsFixed=0 AND SessionType=" + (Int32)(dorrador.TalsaLor.Accounting.Main.wfEnumSessionTypes.wfEnumSessionTypeAssetBookingTransfer) +
                                 " AND BookingJournalID=" + lBookingJournalID + " AND BookingPeriod=" + lBookingPeriod + " AND DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr +
                                 " AND UserName=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + " AND SessionDesc=" + DataTools.gsStr2Sql(sNewSessionDesc);

            // glGetDBValue yields the default 0 when no row matches, and that value is the signal
            // to create a session.
            Int32 lSessionID = DataMethods.glGetDBValue(oClientInfo, "SessionID", "tdBookingSessions", sSessionSql, 0, wfEnumDataSources.wfDataSourceClient);

            if (lSessionID == 0)
            {
                // Only a new session has its description passed through gsGetBookingSessionDesc;
                // the lookup above used the trimmed text unchanged.
                sNewSessionDesc = SessionMethods.gsGetBookingSessionDesc(oClientInfo, sNewSessionDesc);

                Session oSession = new Session();
                DynamicObject oSessionMember = oSession.oMember;
                oSessionMember.set_Prop("SessionType", dorrador.TalsaLor.Accounting.Main.wfEnumSessionTypes.wfEnumSessionTypeAssetBookingTransfer);
                oSessionMember.set_Prop("DivisionNr", oClientInfo.oClientProperties.lDivisionNr);
                oSessionMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);
                oSessionMember.set_Prop("SessionDesc", sNewSessionDesc);
                oSessionMember.set_Prop("BookingJournalID", lBookingJournalID);
                oSessionMember.set_Prop("BookingDate", Period.gdtPeriod2Date(oClientInfo, lBookingPeriod, true));
                oSessionMember.set_Prop("BookingPeriod", lBookingPeriod);

                if (oSession.bInsert(oClientInfo) == false)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Erstellen der Buchungssitzung für die Übergabe."));
                    return false;
                }

                // SessionID is read back from the member object after the insert, and this value
                // is stored in ClientValues for the later steps.
                lSessionID = oSessionMember.get_lProp("SessionID", 0);
            }

            // ##############################
            // ClientValues initialisieren
            // ##############################

            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingTransfer_SessionID", lSessionID);
            // The three counters are set to 0 on every run because bProcessItem only increments
            // them and bCloseServerProcess reports them. The session id is stored here as well so
            // that bOpenBatch can find it.
            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingTransfer_BookingOK", 0);
            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingTransfer_BookingErr", 0);
            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingTransfer_MissingBookingTemplate", 0);

            return true;
        }

        public Boolean bGetItemList(ClientInfo oClientInfo, String sParams, ref String sItemList)
        {
            String[] slParams = StringFunctions.Split(sParams, ";");
            Int32 lBookingPeriod = DataTypeFunctions.glCInt(slParams[0]);
            // The second parameter decides whether postings of all divisions are eligible; when it
            // is false, only postings of assets whose DivisionNr equals the client's division are
            // listed.
            Boolean bAllAssetsAccessable = DataTypeFunctions.gbCBool(slParams[1]);

            // A posting is pending when it has no BookingPosID (0 or NULL) and is not marked
            // NotTransferable; the undo process selects the opposite case, BookingPosID>0.
            String sItemListSql = "(BookingPosID=0 OR BookingPosID IS NULL) AND NotTransferable=0 AND BookingPeriod=" + lBookingPeriod;

            if (bAllAssetsAccessable == false)
            {
                sItemListSql += " AND AssetID IN (select AssetID from tdAssets where DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr + ")";
            }

            String sOrderBy = "BookingDate,AssetBookingID";
            FastRecordset rsFast = DataMethods.gfrsGetFastRecordset(oClientInfo, "AssetBookingID", "tdAssetBookings", sItemListSql, "", sOrderBy, wfEnumDataSources.wfDataSourceClient);

            FastString sFastItems = new FastString();
            if (rsFast.EOF == false)
            {
                Boolean bFirst = false;
                // The candidates are narrowed to ids that also appear in the client value list
                // AssetBookingTransferItems. Example: the query returns 5, 7, 9 and the list holds
                // 7;9;12, which gives the item list 7;9 in BookingDate, then AssetBookingID order.
                // 12 is dropped because it is not a pending posting of this period.
                String sItems = ClientValues.gsGetClientValueList(oClientInfo, "AssetBookingTransferItems");
                var physicalItemsHashset = new HashSet<String>(sItems.Split(new char[] { ';' }));
                while (rsFast.EOF == false)
                {
                    Int32 lAssetBookingID = rsFast[0].lValue;
                    if(physicalItemsHashset.Contains(lAssetBookingID.ToString()))
                    {
                        // bFirst takes the result of bAppend for the previous id, so a semicolon
                        // is written before an id only after an earlier append reported success.
                        if (bFirst) sFastItems.bAppend(";");
                        bFirst = sFastItems.bAppend(lAssetBookingID);
                    }

                    rsFast.MoveNext();
                }
            }

            // With no matching rows the result is an empty string, and the method still returns
            // true.
            sItemList = sFastItems.sString;
            return true;
        }

        public Boolean bOpenBatch(ClientInfo oClientInfo, String sParams, DynamicObject oParams)
        {
            // The session id stored by bOpenServerProcess is copied into oParams, which is how
            // bProcessItem learns where to add positions.
            Int32 lSessionID = ClientValues.glGetClientValue(oClientInfo, "AssetBookingTransfer_SessionID", 0);

            if (lSessionID == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Auslesen der Sitzungsnummer"));
                return false;
            }

            oParams.set_Prop("SessionID", lSessionID);
            return true;
        }

        public Boolean bProcessItem(ClientInfo oClientInfo, String sParams, DynamicObject oParams, String sItemID)
        {
            Int32 lAssetBookingID = DataTypeFunctions.glCInt(sItemID);
            // Errors before the save return false with a message. A failed save is instead counted
            // and recorded on the posting, and the method then returns true.
            Recordset rsAssetBooking = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAssetBookings", "AssetBookingID=" + lAssetBookingID,
                                                                     "", "", wfEnumDataSources.wfDataSourceClient);

            if (rsAssetBooking.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Buchungsposition."));
                return false;
            }

            // The asset row is used later only as the fallback source of cost center and cost
            // objective, but a missing asset still stops the item.
            Recordset rsAsset = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAssets", "AssetID=" + rsAssetBooking["AssetID"].lValue, "", "", wfEnumDataSources.wfDataSourceClient);
            if (rsAsset.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Anlage."));
                return false;
            }

            Recordset rsBookingType = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAssetBookingTypes", "TypeID=" + rsAssetBooking["BookingType"].lValue, "", "", wfEnumDataSources.wfDataSourceClient);
            if (rsBookingType.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen des Buchungstypen."));
                return false;
            }

            Int32 lBookingTemplateID = 0;
            // A template id taken from the booking type is checked against tdBookingTemplates. A
            // referenced template that does not exist increments MissingBookingTemplate and stops
            // the item without touching BookingErr, so it shows in the summary only under the
            // template count.
            Int32 lBookingTemplateIDFromBookingType = rsBookingType["BookingTemplateID"].lValue;
            if (lBookingTemplateIDFromBookingType != 0)
            {
                lBookingTemplateID = DataMethods.glGetDBValue(oClientInfo, "TemplateID", "tdBookingTemplates", "TemplateID=" + lBookingTemplateIDFromBookingType,
                                                              0, wfEnumDataSources.wfDataSourceClient);
                if (lBookingTemplateID == 0)
                {
                    AssetFunctions.IncreaseClientValue(oClientInfo, "AssetBookingTransfer_MissingBookingTemplate");
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen der Buchungsschablone."));
                    return false;
                }
            }

            SessionPos oSessionPos = new SessionPos();
            // Session values are initialised before template values, and both before the posting's
            // own fields are set, so the values set below take precedence over anything the
            // initialisation filled in.
            if(oSessionPos.bInitSessionValues(oClientInfo, oParams.get_lProp("SessionID", 0)) == false) return false;

            if (lBookingTemplateID != 0)
            {
                if (oSessionPos.bInitTemplateValues(oClientInfo, lBookingTemplateID) == false)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Setzen der Buchungsschablone."));
                    return false;    // Fehler beim setzen
                }
            }

            oSessionPos.oMember.set_Prop("DocumentNumber", rsAssetBooking["DocumentNumber"].sValue);
            oSessionPos.oMember.set_Prop("DocumentDate", rsAssetBooking["PosDate"].dtValue);
            oSessionPos.oMember.set_Prop("BookingDate", rsAssetBooking["BookingDate"].dtValue);
            oSessionPos.oMember.set_Prop("BookingPeriod", rsAssetBooking["BookingPeriod"].lValue);
            oSessionPos.oMember.set_Prop("BookingText", rsAssetBooking["BookingText"].sValue);
            oSessionPos.oMember.set_Prop("SessionPosSource", wfEnumSessionPosSources.wfEnumSessionPosSourceAssets);

            oSessionPos.oMember.set_Prop("CreditAccountType", rsAssetBooking["CreditAccountType"].lValue);
            oSessionPos.oMember.set_Prop("DebitAccountType", rsAssetBooking["DebitAccountType"].lValue);
            oSessionPos.oMember.set_Prop("DebitAccount", rsAssetBooking["DebitAccount"].lValue);
            oSessionPos.oMember.set_Prop("CreditAccount", rsAssetBooking["CreditAccount"].lValue);
            
            // Without a template, the template values are derived from the accounts, so this call
            // must come after the four account properties above have been set.
            if(lBookingTemplateID == 0){
                // Account zweitypen aus den Konten bestimmen
                if (oSessionPos.bInitTemplateValuesFromAccounts(oClientInfo) == false)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Ermitteln der Buchungsschablone."));
                    return false;    // Fehler beim setzen
                }
            }

            oSessionPos.oMember.set_Prop("CurrUnit", rsAssetBooking["CurrUnit"].sValue);
            // The currency rate is looked up for the posting's BookingDate and currency rather
            // than read from the asset booking row.
            oSessionPos.oMember.set_Prop("CurrRate", Currencies.gdCurrRate(oClientInfo, rsAssetBooking["BookingDate"].dtValue, rsAssetBooking["CurrUnit"].sValue));

            Decimal cBookingAmount = rsAssetBooking["BookingAmount"].cValue;
            Decimal cBookingAmountInternal = rsAssetBooking["BookingAmountInternal"].cValue;
          
            oSessionPos.oMember.set_Prop("BookingAmount", cBookingAmount);
            oSessionPos.oMember.set_Prop("BookingAmountInternal", cBookingAmountInternal);
            oSessionPos.oMember.set_Prop("TaxAmount", rsAssetBooking["TaxAmount"].cValue);
            oSessionPos.oMember.set_Prop("TaxAmountInternal", rsAssetBooking["TaxAmountInternal"].cValue);
            oSessionPos.oMember.set_Prop("TaxKey", rsAssetBooking["TaxKey"].lValue);
            
            // OpenItem
            Int32 lOpenItemType = oSessionPos.oMember.get_lProp("OpenItemType", 0);
            // OpenItemType is read back from the position after initialisation, and any non-zero
            // type adds one open item numbered with the posting's DocumentNumber. Types 3 and 4
            // store the negated amounts, type 2 stores them as they are, and other types set no
            // amount. For example, a BookingAmount of 100 under type 3 gives an InvoicedAmount of
            // -100.
            if (lOpenItemType != 0)
            {
                SessionPosOpenItem oOpenItem = new SessionPosOpenItem();
                oOpenItem.bInitCreation(oClientInfo, oSessionPos);
                oOpenItem.oMember.set_Prop("OpenItemNumber", rsAssetBooking["DocumentNumber"].sValue);
                if (lOpenItemType == 3) //Eingangsrechnung
                {
                    // bei Eingangsrechnungen die Beträge negieren
                    oOpenItem.oMember.set_Prop("InvoicedAmount"        , -cBookingAmount);
                    oOpenItem.oMember.set_Prop("InvoicedAmountInternal", -cBookingAmountInternal);
                }
                else if (lOpenItemType == 2) // Zahlung
                {
                    oOpenItem.oMember.set_Prop("PayedAmount"        , cBookingAmount);
                    oOpenItem.oMember.set_Prop("PayedAmountInternal", cBookingAmountInternal);
                }
                else if (lOpenItemType == 4) // Saldierung
                {
                    oOpenItem.oMember.set_Prop("PayedAmount"        , -cBookingAmount);
                    oOpenItem.oMember.set_Prop("PayedAmountInternal", -cBookingAmountInternal);
                }

                oSessionPos.oOpenItems.bAdd(oOpenItem, -1);
            }

            //Kostenstelle und -träger bestimmen
            Int32 lCostCenterID = rsAssetBooking["CostCenter"].lValue;
            // Cost center and cost objective each fall back independently to the asset's values
            // when the posting holds 0.
            if (lCostCenterID == 0) lCostCenterID = rsAsset["AssetCostCenterID"].lValue;

            Int32 lCostObjectiveID = rsAssetBooking["CostObjective"].lValue;
            if (lCostObjectiveID == 0) lCostObjectiveID = rsAsset["AssetCostObjectiveID"].lValue;

            oSessionPos.bAddCostAcc(oClientInfo, lCostCenterID, lCostObjectiveID, 0);

            if (oSessionPos.bSave(oClientInfo, true, true))
            {
                // Update Booking pos
                DataMethods2.glDBUpdate(oClientInfo, "tdAssetBookings", "BookingPosID=" + oSessionPos.oMember.get_lProp("PosID", 0) + ",SessionID=" + oSessionPos.oMember.get_lProp("SessionID", 0) + ",ErrorText=NULL,TransferErrorText=NULL"
                                        , "AssetBookingID=" + rsAssetBooking["AssetBookingID"].lValue);
                // On success the posting is linked to the new position and session and both error
                // texts are cleared. With a non-zero PosID the posting then no longer matches the
                // pending filter in bGetItemList.
                AssetFunctions.IncreaseClientValue(oClientInfo, "AssetBookingTransfer_BookingOK");
            }
            else
            {
                // The error text comes from the position's PosStateText if it has one. Otherwise
                // the collected client errors are used and then cleared, so one failed item leaves
                // no messages in oErrors for the next one.
                String sErrorText = oSessionPos.oMember.get_sProp("PosStateText", "");
                if (String.IsNullOrEmpty(sErrorText))
                {
                    sErrorText = oClientInfo.oErrors.sErrText();
                    oClientInfo.oErrors.bClear();
                }
                DataMethods2.gbUpdateMemo(oClientInfo, "tdAssetBookings", "TransferErrorText", sErrorText, "AssetBookingID=" + rsAssetBooking["AssetBookingID"].lValue);
                // The position is deleted by PosID after the error text is stored, so a failed
                // item leaves its posting pending with TransferErrorText set.
                SessionPos.bDelete(oClientInfo, oSessionPos.oMember.get_lProp("PosID", 0));
                AssetFunctions.IncreaseClientValue(oClientInfo, "AssetBookingTransfer_BookingErr");
            }

            return true;
        }

        public Boolean bCloseServerProcess(ClientInfo oClientInfo, String sParams, Boolean bCancel)
        {
            // The client's selection list is cleared first; the counters used below were
            // accumulated during processing.
            ClientValues.gbClearClientValueList(oClientInfo, "AssetBookingTransferItems");
            Int32 lBookingOK = ClientValues.glGetClientValue(oClientInfo, "AssetBookingTransfer_BookingOK", 0);
            Int32 lBookingErr = ClientValues.glGetClientValue(oClientInfo, "AssetBookingTransfer_BookingErr", 0);
            Int32 lBookingMissingBookingTemplay = ClientValues.glGetClientValue(oClientInfo, "AssetBookingTransfer_MissingBookingTemplate", 0);

            // Info-Meldung für Clientauswertung in ClientValues speichern
            String sInfo = Dictionary.gsTranslate(oClientInfo, "Die Anlagenbuchungen wurden übergeben.") + StringFunctions.vbCrLf() +
                           Dictionary.gsTranslate(oClientInfo, "$1 Buchungen übertragen") + StringFunctions.vbCrLf() +
                           Dictionary.gsTranslate(oClientInfo, "$2 Buchungen fehlerhaft") + StringFunctions.vbCrLf() +
                           Dictionary.gsTranslate(oClientInfo, "$3 Buchungen ohne Buchungstemplate");

            // Example: with 8 transferred, 2 failed and 1 missing template, the placeholders $1,
            // $2 and $3 become 8, 2 and 1 in the translated lines.
            sInfo = StringFunctions.Replace(sInfo, "$1", lBookingOK, true);
            sInfo = StringFunctions.Replace(sInfo, "$2", lBookingErr, true);
            sInfo = StringFunctions.Replace(sInfo, "$3", lBookingMissingBookingTemplay, true);

            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingTransferInfo", sInfo);

            // Max und Min ermitteln und für Refresh im Client in ClientValues speichern
            if (lBookingErr > 0)
            {
                // The period is the first part of sParams, as in the other methods.
                // The date range lets the client refresh its view to the failed postings.
                Int32 lBookingPeriod = DataTypeFunctions.glCInt(sParams.Split(';')[0]);
                // The filter takes every transferable posting of the period, transferred or not,
                // so the dates span all of that period's postings.
                String sMinMaxSqlFilter = "NotTransferable=0 AND BookingPeriod=" + lBookingPeriod;
                                          
                DateTime dtDateFrom = DataMethods.gdtGetDBValue(oClientInfo, "MIN(BookingDate)", "tdAssetBookings", sMinMaxSqlFilter, default(DateTime), wfEnumDataSources.wfDataSourceClient);
                ClientValues.gbSetClientValue(oClientInfo, "AssetBookingTransfer_DateFrom", dtDateFrom);

                DateTime dtDateTo = DataMethods.gdtGetDBValue(oClientInfo, "MAX(BookingDate)", "tdAssetBookings", sMinMaxSqlFilter, default(DateTime), wfEnumDataSources.wfDataSourceClient);
                ClientValues.gbSetClientValue(oClientInfo, "AssetBookingTransfer_DateTo", dtDateTo);
            }

            // Falls keine Buanchungen übergeben wurden die SessionID löschen
            if (lBookingOK == 0)
            {    
                // The delete removes the session only when no tdBookingSessionPos row refers to
                // it, so a reused session that still holds positions from an earlier run is kept.
                Int32 lSessionID = ClientValues.glGetClientValue(oClientInfo, "AssetBookingTransfer_SessionID", 0);
                if (lSessionID > 0)
                {
                    String sSQLDelete = "DELETE tdBookingSessions FROM tdBookingSessions s " +
                                        "LEFT JOIN tdBookingSessionPos sp ON s.SessionID = sp.SessionID " +
                                        "WHERE sp.SessionID is null and s.SessionID=" + lSessionID;
                    DataMethods2.glDBExecute(oClientInfo, sSQLDelete);
                }

                // Inside this branch the stored session id is replaced by an empty string even
                // when the session survived the delete.
                ClientValues.gbSetClientValue(oClientInfo, "AssetBookingTransfer_SessionID", String.Empty);
            }
            return true;
        }

        public Boolean bCloseBatch(ClientInfo oClientInfo, String sParams, DynamicObject oParams)
        {
            // No per-batch cleanup is done; the results are gathered in bCloseServerProcess.
            return true;
        }
    }
}
