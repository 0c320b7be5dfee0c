/*
 * Runs a batch transfer of tdTransferAccounting records to an accounting interface as a server
 * process. bOpenServerProcess checks that matching records exist, inserts a row in
 * tdTransferAccountingBatches and stores its ID and a first-run flag of -1 as client values.
 * bGetItemList returns the matching TransferIDs as a semicolon-separated string. bOpenBatch reads
 * those client values, starts the transfer and stores the interface, transfer object, target app
 * and batch ID in oParams, which bProcessItem and bCloseBatch read back.
 */
using dorrador.Sys.Main;
using System;
using System.Diagnostics;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using static dorrador.Sys.Data.Extensions;
using dorrador.Sys.Xml;
using dorrador.Sys.Permissions;
using System.Collections.Generic;


namespace dorrador.TalsaLor.OpenItems.TransferAccounting
{
    /// <summary>
    /// The class has no fields, so its methods share state only through client values, the session
    /// cache and the oParams object.
    /// </summary>
    public class BatchTransferProcess : IServerProcess
    {
        public bool bCloseBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            //Dokumentenübergabe abschliessen
            if (oParams == null) return false;
            // oParams must carry the Interface and Transfer properties that bOpenBatch stored, and
            // the cast assumes Interface holds an AccInterface.
            AccInterface oInterface = (AccInterface)oParams.get_vntProp("Interface");
            object vntTransfer = oParams.get_vntProp("Transfer");
            oInterface.gCloseTransfer(oClientInfo, vntTransfer);
            return true;
        }

        public bool bCloseServerProcess(ClientInfo oClientInfo, string sParams, bool bCancel)
        {
            // Filled through the ref argument of moGetInterface; only the interface itself is used
            // here.
            int vntApp = 0;

            // Interface öffnen
            AccInterface oInterface = BatchTransfer.moGetInterface(oClientInfo, oClientInfo.oClientProperties.lDivisionNr, ref vntApp);
            if (oInterface == null) return false;

            // Interne Übergabe
            ClientValues.gbSetClientValue(oClientInfo, "CurrentTransferAccountingFinal", -1);
            oInterface.gCloseTransfer(oClientInfo, null);
            ClientValues.gbClearClientValue(oClientInfo, "CurrentTransferAccountingFinal");

            return true;
        }

        public bool bGetItemList(ClientInfo oClientInfo, string sParams, ref string sItemList)
        {
            // --- relevante Daten aus sParams auslesen ---
            string sClause;
            int lDivision = oClientInfo.oClientProperties.lDivisionNr;
            int lItemType = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboItemType"));
            System.DateTime dtDateFrom = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateFrom"));
            System.DateTime dtDateTo = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateTo"));

            // TransferStatus 1 is always excluded. The item type is gated by lItemType != 0 and
            // each date bound by gbDate, so an unselected type or an unparsable date leaves that
            // condition out. bOpenServerProcess builds the same clause, which keeps its existence
            // check consistent with this list.
            sClause = "TransferStatus<>1"; // nicht bereits in bearbeitung bzw. übergeben
            sClause = DataTools.gsClauseAnd(sClause, "ItemType=" + lItemType, lItemType != 0); // nach Systembeleg-Art
            sClause = DataTools.gsClauseAnd(sClause, "DivisionNr=" + lDivision); // nur aktuelle Division
            sClause = DataTools.gsClauseAnd(sClause, "LogDate>=" + DataTools.gsDate2Sql(dtDateFrom), DataTypeFunctions.gbDate(dtDateFrom)); // ab Datum 1
            sClause = DataTools.gsClauseAnd(sClause, "LogDate<=" + DataTools.gsDate2Sql(dtDateTo), DataTypeFunctions.gbDate(dtDateTo)); // bis Datum 2   

            // additional filter items
            DynamicObject oFilterParams = new DynamicObject();
            oFilterParams.set_Prop("Clause", sClause);
            oFilterParams.set_Prop("DateFrom" , dtDateFrom);
            oFilterParams.set_Prop("DateTo", dtDateTo);
            oFilterParams.set_Prop("DivisionNr", lDivision);
            oFilterParams.set_Prop("ItemType", lItemType);
            oFilterParams.set_Prop("ParamsXML", sParams);

            // Handlers of the GetItemClause before-event receive the clause with the raw filter
            // values and the parameter XML. Clause is read back afterwards, so whatever a handler
            // leaves there replaces the locally built clause.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "TransferAccountingBatchProcess", "GetItemClause", "", oFilterParams);
            sClause = oFilterParams.get_sProp("Clause");

            // --- Selektieren ---
            var rs = DataMethods.grsGetDBRecordset(oClientInfo, "TransferID",
                                                "tdTransferAccounting", sClause, "",
                                                "TransferID");

            // --- Resultat zurückgeben.
            var oItems = new FastString();
            // bSeparator puts ';' only between IDs: TransferIDs 5, 7 and 9 give "5;7;9", and an
            // empty recordset gives an empty string while true is still returned.
            bool bSeparator = false;
            while (!rs.EOF)
            {
                if (bSeparator) oItems.bAppend(";"); else bSeparator = true;
                oItems.bAppend(rs.get_Item(0).sValue);
                rs.MoveNext();
            }
            rs.Close();

            sItemList = oItems.sString;
            return true;
        }
        
        public bool bOpenBatch(ClientInfo oClientInfo, string sParams, DynamicObject oParams)
        {
            // Dokumentenübergabe öffnen
            int vntApp = 0; // Empfängersystem
            System.DateTime dtFrom, dtTo;

            // Interface initialisieren
            int lDivisionNr = oClientInfo.oClientProperties.lDivisionNr;
            AccInterface oInterface;
            // moGetInterface also fills vntApp, which is stored as TargetApp for bProcessItem. A
            // null interface returns false before oParams is touched.
            oInterface = BatchTransfer.moGetInterface(oClientInfo, lDivisionNr, ref vntApp);
            if (oInterface == null) return false;

            // Parameter befüllen
            DynamicObject oTransferParams = new DynamicObject();

            oTransferParams.set_Prop("TransferType", 1);
            oTransferParams.set_Prop("DateFrom", DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateFrom")));
            oTransferParams.set_Prop("DateTo", DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateTo")));

            dtFrom = oTransferParams.get_dtProp("DateFrom");
            dtTo = oTransferParams.get_dtProp("DateTo");
            oClientInfo.oSessionCache.gbSetValue("Accounting", "TransferOpenBatch", "DateFrom", dtFrom);
            oClientInfo.oSessionCache.gbSetValue("Accounting", "TransferOpenBatch", "DateTo", dtTo);

            // Übergabeart
            // Nur erster Start
            int lCurrentTransferAccountingBatchFirst = ClientValues.glGetClientValue(oClientInfo, "CurrentTransferAccountingBatchFirst");
            // bOpenServerProcess sets this flag to -1, so only the first bOpenBatch after a new
            // batch passes bHardReset = true to gbStartTransfer. The flag is set to 0 before the
            // transfer starts, so later opens pass false even if that start fails.
            bool bHardReset = lCurrentTransferAccountingBatchFirst == -1;

            oClientInfo.oSessionCache.gbSetValue("Accounting", "TransferOpenBatch", "CurrentTransferAccountingBatchFirst", lCurrentTransferAccountingBatchFirst);

            object vntTransfer;

            // A null transfer returns false before the first-run flag is reset.
            vntTransfer = oInterface.goInitTransfer(oClientInfo, lDivisionNr);
            if (vntTransfer == null) return false;

            // Interface, Transfer, TargetApp and TransferBatch are read back from this same object
            // by bProcessItem and bCloseBatch.
            oParams.set_Prop("Interface", oInterface);
            oParams.set_Prop("Transfer", vntTransfer);
            oParams.set_Prop("TargetApp", vntApp);
            int transferBatch = ClientValues.glGetClientValue(oClientInfo, "CurrentTransferAccountingBatch", 0);
            oParams.set_Prop("TransferBatch", transferBatch);

            oTransferParams.set_Prop("BatchID", oParams.get_lProp("TransferBatch"));

            // Folgestart normal
            ClientValues.gbSetClientValue(oClientInfo, "CurrentTransferAccountingBatchFirst", 0);

            // Daten übergeben
            if (!oInterface.gbStartTransfer(oClientInfo, vntTransfer, oTransferParams, bHardReset))
            {
                // interne Fehlermeldung, falls keine andere Meldung vorliegt
                if (oClientInfo.oErrors.lCount() == 0) oClientInfo.oErrors.bAdd(0, Dictionary.gsTranslate(oClientInfo, "Interner Fehler bei Fibu-Übergabe: Datenheader konnte nicht geschrieben werden"), "", dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeError);

                // The generic message is added only when the error list is empty, so a more
                // specific message already reported is not hidden.
                return false;
            }

            return true;
        }

        public bool bOpenServerProcess(ClientInfo oClientInfo, string sParams)
        {
            // --- relevante Daten aus sParams auslesen ---
            string sClause;
            int lDivision = oClientInfo.oClientProperties.lDivisionNr;
            int lItemType = DataTypeFunctions.glCInt(XmlFunctions.gsGetXMLText(sParams, "cboItemType"));
            System.DateTime dtDateFrom = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateFrom"));
            System.DateTime dtDateTo = DataTypeFunctions.gdtCDate(XmlFunctions.gsGetXMLText(sParams, "txtDateTo"));

            string sBatchDesc = XmlFunctions.gsGetXMLText(sParams, "txtBatchDesc");

            sClause = "TransferStatus<>1"; // nicht bereits in bearbeitung bzw. übergeben
            sClause = DataTools.gsClauseAnd(sClause, "ItemType=" + lItemType, lItemType != 0); // nach Systembeleg-Art
            sClause = DataTools.gsClauseAnd(sClause, "DivisionNr=" + lDivision); // nur aktuelle Division
            sClause = DataTools.gsClauseAnd(sClause, "LogDate>=" + DataTools.gsDate2Sql(dtDateFrom), DataTypeFunctions.gbDate(dtDateFrom)); // ab Datum 1
            sClause = DataTools.gsClauseAnd(sClause, "LogDate<=" + DataTools.gsDate2Sql(dtDateTo), DataTypeFunctions.gbDate(dtDateTo)); // bis Datum 2   

            // additional filter items
            DynamicObject oFilterParams = new DynamicObject();
            oFilterParams.set_Prop("Clause", sClause);
            oFilterParams.set_Prop("DateFrom", dtDateFrom);
            oFilterParams.set_Prop("DateTo", dtDateTo);
            oFilterParams.set_Prop("DivisionNr", lDivision);
            oFilterParams.set_Prop("ItemType", lItemType);
            oFilterParams.set_Prop("ParamsXML", sParams);

            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "TransferAccountingBatchProcess", "GetItemClause", "", oFilterParams);
            sClause = oFilterParams.get_sProp("Clause");

            // The filter matches bGetItemList, including the event, so a batch row is inserted
            // only when that list would hold at least one TransferID. Otherwise a warning is added
            // and no batch is created.
            if (!DataMethods.gbDBExists(oClientInfo, "TransferID",
                                                "tdTransferAccounting", sClause))
            {
                oClientInfo.oErrors.bAdd(0,
                                    Dictionary.gsTranslate(oClientInfo, "Keine offenen Übergabesätze vorhanden!"), "",
                                    dorrador.Sys.Data.PublicEnums.wfEnumErrorTypes.wfErrorTypeWarning);
                return false;
            }

            // --- neuen Batch erzeugen ---
            string sSQL;
            // The ID is taken from RecordID before the insert so it can be written into the INSERT
            // and cached afterwards. BatchDate is the client's booking date, not one of the filter
            // dates.
            int lBatchID = RecordID.glGetNextRecordID(oClientInfo,"tdTransferAccountingBatches"); // Übergabebatch
            sSQL = "INSERT INTO tdTransferAccountingBatches" +
                     "(BatchID," +
                     "UserID," +
                     "BatchDesc," +
                     "BatchDate," +
                     "DivisionNr)" +
                   " VALUES (" +
                     lBatchID + "," +
                     oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," +
                     DataTools.gsStr2Sql(sBatchDesc) + "," +
                     DataTools.gsDate2Sql(oClientInfo.oClientProperties.dtBookingDate) + "," +
                     lDivision + ")";

            DataMethods2.glDBExecute(oClientInfo, sSQL);

            // --- CacheBatchData ---
            ClientValues.gbSetClientValue(oClientInfo, "CurrentTransferAccountingBatch", lBatchID);
            // These two client values hand over to bOpenBatch. The batch ID goes with every
            // transferred item, and -1 triggers one hard reset.
            ClientValues.gbSetClientValue(oClientInfo, "CurrentTransferAccountingBatchFirst", -1); // erstes Mal

            return true;
        }

        public bool bProcessItem(ClientInfo oClientInfo, string sParams, DynamicObject oParams, string sItemID)
        {
            // sItemID is one of the TransferIDs from bGetItemList. Batch ID, interface, transfer
            // and target app all come from the oParams that bOpenBatch filled.
            BatchTransfer.gbTransferItem(oClientInfo, DataTypeFunctions.glCInt(sItemID), oParams.get_lProp("TransferBatch"), (AccInterface)oParams.get_vntProp("Interface"), oParams.get_vntProp("Transfer"), oParams.get_lProp("TargetApp"));

            return true;
        }
    }
}
