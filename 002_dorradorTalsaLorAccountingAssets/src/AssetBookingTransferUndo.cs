/*
 * Reverses the asset posting transfer for one booking period. Each selected posting linked to a
 * position created from assets has that position undone and deleted, and the posting's link is
 * cleared. bOpenServerProcess checks the period and resets two counters in ClientValues, and
 * bGetItemList picks the transferred postings the client selected. bProcessItem undoes one posting
 * and counts the outcome, and bCloseServerProcess writes the summary and clears the selection
 * list. The counters in ClientValues are the only state the methods share.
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
    public class AssetBookingTransferUndo: IServerProcess
    {
        public Boolean bOpenServerProcess(ClientInfo oClientInfo, String sParams)
        {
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

            // No journal or session is needed here, so only the period checks run before the
            // counters are reset.
            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingTransferUndo_OK", 0);
            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingTransferUndo_Err", 0);

            return true;
        }

        public Boolean bGetItemList(ClientInfo oClientInfo, String sParams, ref String sItemList)
        {
            String[] slParams = StringFunctions.Split(sParams, ";");
            Int32 lBookingPeriod = DataTypeFunctions.glCInt(slParams[0]);
            Boolean bAllAssetsAccessable = DataTypeFunctions.gbCBool(slParams[1]);

            // Only postings already linked to a position (BookingPosID>0) are candidates; no
            // ordering is given, so items come in the order the query returns them.
            String sItemListSql = "BookingPosID>0 AND NotTransferable=0 AND BookingPeriod=" + lBookingPeriod;

            if (bAllAssetsAccessable == false)
            {
                sItemListSql += " AND AssetID IN (select AssetID from tdAssets where DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr + ")";
            }

            FastRecordset rsFast = DataMethods.gfrsGetFastRecordset(oClientInfo, "AssetBookingID", "tdAssetBookings", sItemListSql, "", "", wfEnumDataSources.wfDataSourceClient);

            FastString sFastItems = new FastString();
            if (rsFast.EOF == false)
            {
                Boolean bFirst = false;
                String sItems = ClientValues.gsGetClientValueList(oClientInfo, "AssetBookingTransferUndoItems");
                // As in the transfer, only ids that are both returned by the query and present in
                // AssetBookingTransferUndoItems are listed, joined by semicolons.
                var physicalItemsHashset = new HashSet<String>(sItems.Split(new char[] { ';' }));
                while (rsFast.EOF == false)
                {
                    Int32 lAssetBookingID = rsFast[0].lValue;
                    if(physicalItemsHashset.Contains(lAssetBookingID.ToString()))
                    {
                        if (bFirst) sFastItems.bAppend(";");
                        bFirst = sFastItems.bAppend(lAssetBookingID);
                    }

                    rsFast.MoveNext();
                }
            }

            sItemList = sFastItems.sString;
            return true;
        }

        public Boolean bOpenBatch(ClientInfo oClientInfo, String sParams, DynamicObject oParams)
        {
            // No batch parameters are needed, because bProcessItem works from the item id alone.
            return true;
        }

        public Boolean bProcessItem(ClientInfo oClientInfo, String sParams, DynamicObject oParams, String sItemID)
        {
            Int32 lAssetBookingID = DataTypeFunctions.glCInt(sItemID);
            Int32 lBookingPosID = DataMethods.glGetDBValue(oClientInfo, "BookingPosID", "tdAssetBookings", "AssetBookingID=" + lAssetBookingID,
                                                           0, wfEnumDataSources.wfDataSourceClient);
            Boolean bErr = false;

            // A position whose SessionPosSource is not the asset source is left alone, and the
            // item is not counted. A posting whose BookingPosID is 0 by now skips the undo, keeps
            // bErr false, and is cleared and counted as reset.
            if (lBookingPosID > 0)
            {
                Int32 lSessionPosSource = DataMethods.glGetDBValue(oClientInfo, "SessionPosSource", "tdBookingSessionPos", "PosID=" + lBookingPosID, 0, wfEnumDataSources.wfDataSourceClient);

                if (lSessionPosSource == (Int32)wfEnumSessionPosSources.wfEnumSessionPosSourceAssets)
                {
                    SessionPos oSessionPos = new SessionPos();
                    // The steps run in the order load, undo, delete, and || stops at the first one
                    // that returns false, so a failed load leaves the position untouched.
                    bErr = (oSessionPos.bLoad(oClientInfo, lBookingPosID, true) == false || oSessionPos.bUndoProcess(oClientInfo, (Int32)wfEnumSessionPosSources.wfEnumSessionPosSourceAssets) == false || SessionPos.bDelete(oClientInfo, lBookingPosID) == false);
                }
                else
                {
                    return true;
                }
            }

            if (bErr)
            {
                AssetFunctions.IncreaseClientValue(oClientInfo, "AssetBookingTransferUndo_Err");
            }
            else
            {
                // Clearing BookingPosID and SessionID makes the posting pending again for the
                // transfer's item list; failed items keep their link.
                DataMethods2.glDBUpdate(oClientInfo, "tdAssetBookings", "BookingPosID=NULL,SessionID=NULL,TransferErrorText=NULL", "AssetBookingID=" + lAssetBookingID);
                AssetFunctions.IncreaseClientValue(oClientInfo, "AssetBookingTransferUndo_OK");
            }

            // The method returns true even when the undo failed; failures show only in the Err
            // counter.
            return true;
        }

        public Boolean bCloseServerProcess(ClientInfo oClientInfo, String sParams, Boolean bCancel)
        {
            String sInfo = Dictionary.gsTranslate(oClientInfo, "Die Anlagenbuchungen wurde zurückgesetzt") + StringFunctions.vbCrLf() +
                           Dictionary.gsTranslate(oClientInfo, "$1 Buchungen zurückgesetzt") + StringFunctions.vbCrLf() +
                           Dictionary.gsTranslate(oClientInfo, "$2 Buchungen konnten nicht zurückgesetzt werden");

            // Example: with 5 reset and 1 failed, $1 and $2 become 5 and 1 in the message stored
            // under AssetBookingTransferUndoInfo.
            sInfo = StringFunctions.Replace(sInfo, "$1", ClientValues.glGetClientValue(oClientInfo, "AssetBookingTransferUndo_OK", 0), true);
            sInfo = StringFunctions.Replace(sInfo, "$2", ClientValues.glGetClientValue(oClientInfo, "AssetBookingTransferUndo_Err", 0), true);

            ClientValues.gbSetClientValue(oClientInfo, "AssetBookingTransferUndoInfo", sInfo);
            ClientValues.gbClearClientValueList(oClientInfo, "AssetBookingTransferUndoItems");
            return true;
        }

        public Boolean bCloseBatch(ClientInfo oClientInfo, String sParams, DynamicObject oParams)
        {
            return true;
        }
    }
}
