/*
 * Builds print jobs for production orders and keeps print-variant report assignments.
 * glCreatePrintEntries opens a transaction, creates a job header through glGetPPSPrintJobID when
 * none is passed, and then walks the order's position tree twice. mbCreateStockEntries writes
 * product and component rows through glAddNewStockEntry. mbCreateWorkprocessEntries writes time
 * rows through glAddNewWorkprocessEntry. Both raise each position's StatePrint, which
 * gbDeletePrintJob lowers again by each row's Quantity before it deletes the job. Sub-orders are
 * added by recursing into glCreatePrintEntries with the same job ID, so that all their rows end up
 * in one job.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.TalsaLor.PPS.PPSEnums;
using dorrador.TalsaLor.Stock.StockVariants;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    
    /// <summary>
    /// Funktionen für den PPS-Druck
    /// </summary>
    public class PPSOrderPrintFunctions
    {
        
        /// <summary>
        /// Erzeuge die Druckposition
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSOrderPosID"></param>
        /// <param name="cQuantity"></param>
        /// <returns>Druckauftrag</returns>
        public static int glCreatePrintEntries(ClientInfo oclientinfo, int lPPSOrderID, int lPPSOrderPosID, decimal cQuantity, int lPPSPrintJobID, int lMainPPSOrderID, bool bWithRelatingSuborders, int lPrintVariantID)
        {
            // Any exception rolls back the transaction opened below and returns 0. Callers,
            // including the recursive sub-order call, treat 0 as failure.
            try
            {
                // Only one of these two objects is loaded, chosen by whether lPPSOrderPosID is 0.
                PPSOrder oPPSOrder = new PPSOrder();
                PPSOrderPos oPPSOrderPos = new PPSOrderPos();

                // This stays the default when the print variant row is missing, so then both stock
                // and workprocess entries are created.
                PPSEnums.wfEnumPPSOrderPrintCreateData enCreateData = PPSEnums.wfEnumPPSOrderPrintCreateData.wfEnumPPSOrderPrintCreateDataAll;

                //Start
                oclientinfo.oDataConn.gbBeginTrans(oclientinfo);


                //Drucksteuerung holen
                Recordset rs = DataMethods.grsGetDBRecordsetCache(oclientinfo, "*", "tdPPSPrintVariants", "PrintVariantID=" + lPrintVariantID.ToString());
                // The CreateData column of the cached tdPPSPrintVariants row decides which of the
                // two passes below run.
                if (!rs.EOF)
                    enCreateData = (PPSEnums.wfEnumPPSOrderPrintCreateData)rs["CreateData"].lValue;


                //Druckjob erzeugen wenn noch keiner übergeben wurde
                if (lPPSPrintJobID == 0)
                {
					// With 0 passed, a new job header is inserted inside this transaction and this
					// order becomes the main order. Recursive sub-order calls pass the existing
					// job ID and main order ID instead, so their rows join the same job.
					lPPSPrintJobID = glGetPPSPrintJobID(oclientinfo, lPPSOrderID, cQuantity);
                    lMainPPSOrderID = lPPSOrderID;
                }


                //Lagereinträge erzeugen
                if (lPPSOrderPosID == 0)
                {
                    //Auftrag laden
                    if (!oPPSOrder.bLoad(oclientinfo, lPPSOrderID, false, true))
                    {
                        // A failed load undoes the job header inserted above, and 0 tells the
                        // caller nothing was created.
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return 0;
                    }

                    //Lagereinträge erzeugen
                    if (enCreateData == PPSEnums.wfEnumPPSOrderPrintCreateData.wfEnumPPSOrderPrintCreateDataAll ||
                        enCreateData == PPSEnums.wfEnumPPSOrderPrintCreateData.wfEnumPPSOrderPrintCreateDataProducts)
                    {
                        // Passing null as the position makes the walk start at the order's
                        // top-level positions with the full quantity, and no row is written for a
                        // root.
                        if (!mbCreateStockEntries(oclientinfo, lPPSOrderID, null, oPPSOrder.oPositions, cQuantity, lPPSPrintJobID, lMainPPSOrderID, bWithRelatingSuborders, lPrintVariantID))
                        {
                            // The helpers only log errors and return false, so the rollback for
                            // their failures happens here.
                            oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                            return 0;
                        }
                    }

                    //Einträge im Arbeitsgang erzeugen
                    if (enCreateData == PPSEnums.wfEnumPPSOrderPrintCreateData.wfEnumPPSOrderPrintCreateDataAll ||
                        enCreateData == PPSEnums.wfEnumPPSOrderPrintCreateData.wfEnumPPSOrderPrintCreateDataWorkprocesses)
                    {
                        // This runs after the stock pass over the same tree. Its positions are
                        // workprocesses, so the StatePrint values it sets belong to other
                        // positions than those the stock pass raised.
                        if (!mbCreateWorkprocessEntries(oclientinfo, lPPSOrderID, null, oPPSOrder.oPositions, cQuantity, lPPSPrintJobID, lMainPPSOrderID, bWithRelatingSuborders, lPrintVariantID))
                        {
                            // Rows already inserted by the stock pass are undone together with the
                            // job header.
                            oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                            return 0;
                        }
                    }
                }
                else
                {
                    //Position laden
                    if (!oPPSOrderPos.bLoad(oclientinfo, lPPSOrderPosID, true))
                    {
                        // The position could not be loaded, so the transaction is rolled back and
                        // 0 returned.
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return 0;
                    }

                    //Lagereinträge erzeugen
                    if (enCreateData == PPSEnums.wfEnumPPSOrderPrintCreateData.wfEnumPPSOrderPrintCreateDataAll ||
                        enCreateData == PPSEnums.wfEnumPPSOrderPrintCreateData.wfEnumPPSOrderPrintCreateDataProducts)
                    {
                        // Here the loaded position itself is the root. It can get its own row, and
                        // its children get the quantity divided by its BaseComponentQuantity.
                        if (!mbCreateStockEntries(oclientinfo, lPPSOrderID, oPPSOrderPos, oPPSOrderPos.oPositions, cQuantity, lPPSPrintJobID, lMainPPSOrderID, bWithRelatingSuborders, lPrintVariantID))
                        {
                            oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                            return 0;
                        }
                    }

                    //Einträge im Arbeitsgang erzeugen
                    if (enCreateData == PPSEnums.wfEnumPPSOrderPrintCreateData.wfEnumPPSOrderPrintCreateDataAll ||
                        enCreateData == PPSEnums.wfEnumPPSOrderPrintCreateData.wfEnumPPSOrderPrintCreateDataWorkprocesses)
                    {
                        // Workprocess rows for the single position and its subtree follow the same
                        // order and rollback handling as the whole-order branch.
                        if (!mbCreateWorkprocessEntries(oclientinfo, lPPSOrderID, oPPSOrderPos, oPPSOrderPos.oPositions, cQuantity, lPPSPrintJobID, lMainPPSOrderID, bWithRelatingSuborders, lPrintVariantID))
                        {
                            oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                            return 0;
                        }
                    }
                }

                //Commit
                oclientinfo.oDataConn.gbCommitTrans(oclientinfo);
                // The job ID is returned, either the one passed in or the new one. It is nonzero
                // only on this success path.
                return lPPSPrintJobID;

            }
            catch (Exception e)
            {
                // The error text is translated and then has the exception message appended.
                oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Erzeugen der Druckinformationen ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return 0;
            }
        }
        /// <summary>
        /// This overload reads the sub-order setting from the order's configuration through
        /// gbPrintPPSWithSubOrders and then delegates.
        /// </summary>
        public static int glCreatePrintEntries(ClientInfo oclientinfo, int lPPSOrderID, int lPPSOrderPosID, decimal cQuantity, int lPPSPrintJobID, int lMainPPSOrderID, int lPrintVariantID)
        {
            bool bWithRelatingSuborders = gbPrintPPSWithSubOrders(oclientinfo, lPPSOrderID);
            return glCreatePrintEntries(oclientinfo, lPPSOrderID, lPPSOrderPosID, cQuantity, lPPSPrintJobID, lMainPPSOrderID, bWithRelatingSuborders, lPrintVariantID);
        }

        /// <summary>
        /// Drückauftrag löschen
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <param name="lPPSPrintJobID"></param>
        /// <returns></returns>
        public static bool gbDeletePrintJob(ClientInfo oclientinfo, int lPPSPrintJobID)
        {
            // Any exception rolls back, so the state resets done so far in the loop are undone
            // too.
            try
            {
                //Start
                oclientinfo.oDataConn.gbBeginTrans(oclientinfo);
                                
                
                // Every row of the job is visited before anything is deleted, because the rows are
                // still needed for their quantities.
                Recordset rs = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdPPSPrintJobPositions", "PPSPrintJobID=" + lPPSPrintJobID.ToString());
                while (!rs.EOF)
                {
                    //Bestand der PPSPos um Printmenge reduzieren
                    PPSOrderPos pos = new PPSOrderPos();
                    // The position is reloaded so that its current StatePrint is read.
                    pos.bLoad(oclientinfo, rs["PPSOrderPosID"].lValue, true, false);
                    // This subtracts the row's quantity to reverse what creation added. Example:
                    // StatePrint 10 and row Quantity 6 reset the position to 4.
                    if (!PPSOrderPosStateFunctions.gbReSetOrderPosPrintState(oclientinfo, pos, pos.oStates.cProp("StatePrint") - rs["Quantity"].cValue))
                    {
                        oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Beim Löschen eines Drückauftrages konnte eine Statusmenge nicht zurückgesetzt werden."));
                        oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                        return false;
                    }
                    // The next job row is visited. Rows are deleted only after every reset has
                    // succeeded.
                    rs.MoveNext();
                }
                
                //Daten löschen
                DataMethods2.glDBDelete(oclientinfo, "tdPPSPrintJobPositions", "PPSPrintJobID=" + lPPSPrintJobID.ToString());

                //Daten löschen
                DataMethods2.glDBDelete(oclientinfo, "tdPPSPrintJobs", "PPSPrintJobID=" + lPPSPrintJobID.ToString());                


                //Commit
                oclientinfo.oDataConn.gbCommitTrans(oclientinfo);

                // Rows go first and the header second, inside the same committed transaction.
                return true;

            }
            catch (Exception e)
            {
                oclientinfo.oDataConn.gbRollbackTrans(oclientinfo);
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Löschen eines Drückauftrages ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }

        }

        /// <summary>
        /// Lagereinträge erstellen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="cQuantity"></param>
        /// <param name="lPPSPrintJobID"></param>
        /// <returns></returns>
        private static bool mbCreateStockEntries(ClientInfo oClientInfo, int lPPSOrderID, PPSOrderPos oPos, PPSOrderPositions oPositions, decimal cQuantity, int lPPSPrintJobID, int lMainPPSOrderID, bool bWithRelatingSuborders, int lPrintVariantID)
        {
            // Errors are logged and false is returned. The caller glCreatePrintEntries does the
            // rollback.
            try
            {
            decimal cSubQuantity;
            decimal cPosQuantity;

            // This is only set and used for product or component positions.
            cPosQuantity = 0;

            // A null position marks the root call, where no row is written and the quantity passes
            // through unchanged.
            if (oPos != null)
            {
                //Soll diese Position gedruckt werden
                if (!oPos.bShowPrint(oClientInfo))
                    return true;

                //Ist die Position ein Material oder ein zugekaufte Komponente
                if (oPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeProduct ||
                    oPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent)
                {
                    // The raw CreateTypeCheck value is read from the database for every position
                    // visited. The workprocess pass reads the same column through the cache as an
                    // enum.
                    int lTypeCheck = DataMethods.glGetDBValue(oClientInfo, "CreateTypeCheck", "tdPPSPrintVariants", "PrintVariantID="+lPrintVariantID.ToString());
                    switch (lTypeCheck)
                    {
                        case 2:
                            // With this value the full requested quantity is printed, whatever the
                            // position's states are.
                            cPosQuantity = cQuantity;

                                break;
                        // This subtracts State4. Example: a request of 8 with State4 at 3 prints
                        // 5.
                        case 1:
                            //Drucken wenn Vorhanden
                            cPosQuantity = cQuantity - oPos.oStates.cProp("State4");
                                break;
                        // The request is capped by what is left of State3 after earlier prints.
                        // Example: State3 10, StatePrint 4 and a request of 8 give 10-4=6, which
                        // is less than 8, so 6 is printed.
                        default:
                            //Einträge erzeugen Druckmenge beachten
                            if (oPos.oStates.cProp("State3") - oPos.oStates.cProp("StatePrint") < cQuantity)
                                cPosQuantity = oPos.oStates.cProp("State3") - oPos.oStates.cProp("StatePrint");
                            else
                                cPosQuantity = cQuantity;
                            break;
                    }

                    // A negative result becomes 0, for example State4 12 against a request of 8.
                    // Next, a row is skipped only for a component with no sub-order, with child
                    // positions and with ExternalProduction 3. Its children are still walked
                    // below.
                    if (cPosQuantity < 0)
                        cPosQuantity = 0;

                    //bAktuelle Zeile nicht Lagerrelevant
                    if (!(oPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeComponent && oPos.oMember.lProp("PPSSubOrderID", 0) == 0 && oPos.oPositions.lCount() > 0 && oPos.oMember.lProp("ExternalProduction", 0) == 3))
                    {
                        //Zeile Drucken
                        int lPPSPrintJobPosID = glAddNewStockEntry(oClientInfo, lPPSPrintJobID, lPPSOrderID, oPos.oMember.lProp("PPSOrderPosID"), oPos.oMember.lProp("ReferenceKeyID"), oPos.oMember.lProp("ReferenceKeyVariantID"), cPosQuantity, oPos.oMember.sProp("PosUnit"));
                        // glAddNewStockEntry has already logged why it returned 0. Rows with
                        // quantity 0 are still written.
                        if (lPPSPrintJobPosID == 0)
                        return false;

                        //reset der gedruckten Mengen in aktuelle Position
                        if (cPosQuantity != 0)
                        {
                            // StatePrint is raised by the printed amount only when that amount is
                            // nonzero. gbDeletePrintJob subtracts the same amount again.
                            if (!PPSOrderPosStateFunctions.gbSetOrderPosPrintState(oClientInfo, oPos, oPos.oStates.cProp("StatePrint") + cPosQuantity))
                            return false;
                        }


                        //Alle Unterpositionen dieser Position drucken
                        if (bWithRelatingSuborders && oPos.oMember.lProp("PPSSubOrderID", 0) != 0)
                        {
                            // The sub-order is loaded in full so that its scrap factor and
                            // positions are available.
                            PPSOrder oSubOrder = new PPSOrder();
                            // The recursive call below uses position ID 0, the scrap factor times
                            // the printed amount (example: 1.05 * 6 = 6.3), and the same job and
                            // main order. It calls gbBeginTrans and gbCommitTrans again while the
                            // outer transaction is still open.
                            if (!oSubOrder.bLoad(oClientInfo, oPos.oMember.lProp("PPSSubOrderID"), true, true))
                                return false;
                            //Ausschuss beachten
                            decimal cScrap = PPSOrderFunctions.gcGetOrderScrapFactor(oClientInfo, oSubOrder);
                            //Unterauftrag In Formulardruck aufnehmen
                            if (glCreatePrintEntries(oClientInfo, oPos.oMember.lProp("PPSSubOrderID"), 0, cScrap * cPosQuantity, lPPSPrintJobID, lMainPPSOrderID, bWithRelatingSuborders, lPrintVariantID) == 0)
                                return false;
                        }
                    }

                }
        
                //Komponentenmenge für Positionen berechnen
                cSubQuantity = cQuantity / oPos.oMember.cProp("BaseComponentQuantity");
            }
            else
                //Komponentenmenge für Positionen übernehmen
                cSubQuantity = cQuantity;

            //Untergeordnete Komponenten
            foreach (PPSOrderPos oPosChild in oPositions)
            {
                    // Above, cSubQuantity is the parent's quantity divided by its own
                    // BaseComponentQuantity. Each child gets that times its own
                    // BaseComponentQuantity. Example: parent 20 with base 4 gives 5, and a child
                    // with base 2 gets 10. A zero BaseComponentQuantity raises
                    // DivideByZeroException, which the catch reports.
                    if (!mbCreateStockEntries(oClientInfo, lPPSOrderID, oPosChild, oPosChild.oPositions, cSubQuantity * oPosChild.oMember.cProp("BaseComponentQuantity"), lPPSPrintJobID, lMainPPSOrderID, bWithRelatingSuborders, lPrintVariantID))
                    return false;
            }


            // The whole subtree, including any sub-orders, was handled without a failure.
            return true;
            }
            catch (Exception e)
            {
                // This logs the error and returns false, leaving the rollback to
                // glCreatePrintEntries.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Erzeugen der Lagereinträge ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Fügt einen Eintrag im Printformular hinzu
        /// </summary>
        /// <param name="oClientInfo"></param>
		/// <param name="lPPSPrintJobID"></param>
		/// <param name="lPPSOrderID"></param>
        /// <param name="PPSOrderPosID"></param>
        /// <param name="ProductID"></param>
        /// <param name="VariantID"></param>
        /// <param name="cQuantity"></param>
        /// <param name="Unit"></param>
        /// <returns></returns>
        public static int glAddNewStockEntry(ClientInfo oClientInfo, int lPPSPrintJobID, int lPPSOrderID, int lPPSOrderPosID, int lProductID, int lVariantID, decimal cQuantity, string sUnit)
        {
            // Validation failures and exceptions both return 0, which callers use as the failure
            // signal.
            try
            {
                int lPPSPrintJobPosID;
                string sql;
                // This is filled by reference by the unit conversion below.
                decimal cBaseQuantity=0;

                //Prüfung auf gültigkeit
                if (lPPSOrderID == 0)
                {
                    // The four ID checks run before a record ID is reserved. The variant ID is not
                    // checked and may be 0.
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Druckposition wurde kein Produktionsauftrag übergeben."));
                    return 0;
                }
                //Prüfung auf gültigkeit
                if (lPPSOrderPosID == 0)
                {
                    // The order position is required, because gbDeletePrintJob later reloads it
                    // through this column.
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Druckposition wurde keine Auftragsposition übergeben."));
                    return 0;
                }
                //Prüfung auf gültigkeit
                if (lProductID == 0)
                {
                    // The product ID is needed both for the row and for looking up the base unit
                    // below.
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Druckposition wurde kein Artikel übergeben."));
                    return 0;
                }
                //Prüfung auf gültigkeit
                if (lPPSPrintJobID == 0)
                {
                    // A row without a job could not be found or removed by gbDeletePrintJob.
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Druckposition wurde kein Druckauftrag übergeben."));
                    return 0;
                }
                //Prüfung auf gültigkeit
                if (Extensions.bIsNullOrEmpty(sUnit))
                    sUnit = DataMethods.gsGetDBValue(oClientInfo, "BaseUnit", "tdProducts", "ProductID=" + lProductID.ToString());
                
                //Print-Menge in System-Mengeneinheit umrechnen
                dorrador.TalsaLor.Base.ProductUnits.ProductUnit.gbConvertToBaseUnit(oClientInfo, cQuantity, sUnit, lProductID, ref cBaseQuantity);
                
                // The ID is reserved before the insert and returned to the caller as the new row's
                // key.
                lPPSPrintJobPosID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSPrintJobPositions");
                // Each $n$ placeholder is replaced by a formatted value. Decimals go through
                // DataTypeFunctions.Str and strings through gsStr2Sql.
                sql = "INSERT tdPPSPrintJobPositions(PPSPrintJobPosID,PPSPrintJobID,PPSOrderID,PPSOrderPosID,ProductID,MainVariantID,Quantity,Unit,BaseQuantity) ";
                sql = sql+"VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$)";
                sql = StringFunctions.Replace(sql, "$1$", lPPSPrintJobPosID);
				sql = StringFunctions.Replace(sql, "$2$", lPPSPrintJobID);
				sql = StringFunctions.Replace(sql, "$3$", lPPSOrderID);
				sql = StringFunctions.Replace(sql, "$4$", lPPSOrderPosID);
				sql = StringFunctions.Replace(sql, "$5$", lProductID);
                sql = StringFunctions.Replace(sql, "$6$", lVariantID);
                // The quantity is stored in the position's unit. BaseQuantity below holds the
                // amount converted to the product's base unit.
                sql = StringFunctions.Replace(sql, "$7$", DataTypeFunctions.Str(cQuantity));
                // When the caller passed no unit, this is the product's BaseUnit from tdProducts.
                sql = StringFunctions.Replace(sql, "$8$", DataTools.gsStr2Sql(sUnit));
                sql = StringFunctions.Replace(sql, "$9$", DataTypeFunctions.Str(cBaseQuantity));
                DataMethods2.glDBExecute(oClientInfo, sql);
                // This is the ID reserved above, now the key of the inserted row.
                return lPPSPrintJobPosID;
            }
            catch (Exception e)
            {
                // The exception text is appended to the translated message.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Druckposition ist ein unbekannter Fehler aufgeteten:")+e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Erstellt die Einträge bzgl Zeiten und Arbeitsgängen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="cQuantity"></param>
        /// <param name="lPPSPrintJobID"></param>
        /// <returns></returns>
        private static bool mbCreateWorkprocessEntries(ClientInfo oClientInfo, int lPPSOrderID, PPSOrderPos oPos, PPSOrderPositions oPositions, decimal cQuantity, int lPPSPrintJobID, int lMainPPSOrderID,  bool bWithRelatingSuborders, int lPrintVariantID)
        {
            // Errors are logged and false is returned. Rollback is left to glCreatePrintEntries.
            try
            {
                decimal cSubQuantity;
                int lPPSPrintJobPosID;
                // This default applies when the print variant row is missing, and it selects
                // StatePrint as the base state.
                PPSEnums.wfEnumPPSOrderPrintCreateType enCreateType = PPSEnums.wfEnumPPSOrderPrintCreateType.wfEnumPPSOrderPrintCreateTypeCheckStatePrint;
                Recordset rs;
                // This is declared outside the time loop, so a time entry with none of the three
                // flags reuses the previous entry's factor, or 0 for the first one.
                decimal cPosFactor = 0;
                decimal cPosTimeValue;
                decimal cScaledTimeValue;
                bool bPrintWorkprocessesWithEmptyTimeValue;

                // The order's configuration ID is looked up again on every recursive call, to read
                // the setting below.
                int lPPSOrderConfigID = DataMethods.glGetDBValue(oClientInfo, "PPSOrderConfigID", "tdPPSOrders", "PPSOrderID=" + lPPSOrderID.ToString());
                // When this is nonzero, rows are also written for time values of 0 and for
                // workprocesses that have no times.
                bPrintWorkprocessesWithEmptyTimeValue = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSPrintWorkprocessesWithEmptyTimeValue", 0, lPPSOrderConfigID) != 0;



                // A null position is the root call. Only its children are walked, with the full
                // quantity.
                if (oPos != null)
                {
                    //Soll diese Position gedruckt werden
                    if (!oPos.bShowPrint(oClientInfo))
                        return true;

                    //Alle Einträge im Arbeitsgang aktualisieren
                    if (!oPos.bLoadTimes(oClientInfo))
                        return false;

                    //Ist die Position ein Arbeitsgang
                    if (oPos.lComponentPosTypeID == PPSEnums.wfEnumPPSOrderPosTypes.wfPPSOrderPosTypeWorkProcess)
                    {
                        // The same variant row is read through the cache, and CreateTypeCheck is
                        // cast to the enum here.
                        rs = DataMethods.grsGetDBRecordsetCache(oClientInfo, "*", "tdPPSPrintVariants", "PrintVariantID=" + lPrintVariantID.ToString());
                        if (!rs.EOF) enCreateType = (PPSEnums.wfEnumPPSOrderPrintCreateType)rs["CreateTypeCheck"].lValue;

                        // The chosen state is subtracted from the requested quantity for
                        // per-process and per-unit times.
                        decimal cBaseStateValue;

                        switch (enCreateType)
                        {
                            // Nothing is subtracted, so the full requested quantity counts.
                            case PPSEnums.wfEnumPPSOrderPrintCreateType.wfEnumPPSOrderPrintCreateTypeCheckNoState:
                                cBaseStateValue = 0;
                                break;
                            // The amount in State4 is taken as already covered.
                            case PPSEnums.wfEnumPPSOrderPrintCreateType.wfEnumPPSOrderPrintCreateTypeCheckState4:
                                cBaseStateValue = oPos.oStates.cProp("State4");
                                break;
                            // The default subtracts what was already printed, so printing the same
                            // quantity again gives a factor of 0.
                            default:
                                cBaseStateValue = oPos.oStates.cProp("StatePrint");
                                break;
                        }

                        //Einträge im Arbeitsgang aufnehmen
                        foreach (PPSOrderPosTime oTime in oPos.oTimes)
                        {
                            //Zeitart = einmalig
                            if (oTime.oMember.bProp("IsFixedAll", false))
                            {
                                // For times that are fixed once in total, the factor is 0 when
                                // tdPPSJournalTimes already has a row for this position and time
                                // ID, and 1 otherwise. Unsaved times with ID 0 always get 1.
                                if (oTime.oMember.lProp("PPSOrderPosTimeID", 0) != 0)
                                {
                                    //Prüfen ob im Journal für diesen Eintrag ein Druck markiert ist
                                    if (DataMethods.glGetDBValue(oClientInfo, "PPSJournalTimePosID", "tdPPSJournalTimes", "PPSOrderPosID=" + oPos.oMember.lProp("PPSOrderPosID").ToString() + " and PPSOrderPosTimeID=" + oTime.oMember.lProp("PPSOrderPosTimeID").ToString()) > 0)
                                        cPosFactor = 0;
                                    else
                                        cPosFactor = 1;
                                }
                                else
                                    //Ziffer 1 an als Multiplikator für einmalige Zeiten
                                    cPosFactor = 1;
                            }
                            //Zeitart = einmalig pro Arbeitsgang
                            if (oTime.oMember.bProp("IsFixedPerProcess", false))
                            {
                                //Ziffer Gesamtmenge + bereits angemeldeter Menge / Grundkomponentenmenge an als Multiplikator für einmalige pro Arbeitsgang 
                                cPosFactor = (cQuantity - cBaseStateValue) / oPos.oMember.cProp("ComponentQuantity");
                            }
                            //Zeitart = zeitlich pro Einheit
                            if (oTime.oMember.bProp("IsTimePerUnit", false))
                            {
                                //Ziffer Gesamtmenge + bereits angemeldeter Menge an als Multiplikator für pro Einheit
                                cPosFactor = (cQuantity - cBaseStateValue);
                            }


                            // The flags are checked in turn, and a later true flag overrides an
                            // earlier one. Per process: (quantity - base state) /
                            // ComponentQuantity, for example (100-40)/20 = 3. Per unit: quantity -
                            // base state = 60. With BaseTimeValue 30, the per-unit case gives
                            // 1800.
                            cPosTimeValue = cPosFactor * oTime.oMember.cProp("BaseTimeValue");

                            // Ticket #150118732 tdPPSPrintJobPositions neu wird auch gebucht wenn TimeValue = 0
                            if (cPosTimeValue != 0 || bPrintWorkprocessesWithEmptyTimeValue)
                            {
                                // Only the displayed value is converted from TimeUnit. The
                                // unconverted cPosTimeValue is stored as the base value.
                                cScaledTimeValue = PPSOrderScheduleFunctions.gcConvert2TargetTimeValue(oClientInfo, cPosTimeValue, oTime.oMember.sProp("TimeUnit"));

                                // The factor is stored too, so that the printed time can be traced
                                // back to its multiplier.
                                lPPSPrintJobPosID = glAddNewWorkprocessEntry(oClientInfo, lPPSPrintJobID, lPPSOrderID, oPos.oMember.lProp("PPSOrderPosID"), oTime.oMember.lProp("PPSOrderPosTimeID"), oTime.oMember.lProp("ResourceID"), oTime.oMember.lProp("TimeTypeID"), cScaledTimeValue, oTime.oMember.sProp("TimeUnit"), cPosTimeValue, cPosFactor);
                                // The helper already logged the reason, and the caller rolls back.
                                if (lPPSPrintJobPosID == 0)
                                    return false;
                            }
                        }

                        //Zusatzprüfung falls ein AG keine Positionen hat
                        if (bPrintWorkprocessesWithEmptyTimeValue && oPos.oTimes.lCount() == 0)
                        {
                            // A placeholder row is written with no time, resource or value. The
                            // time type is 1 so that the nonzero check in glAddNewWorkprocessEntry
                            // passes.
                            lPPSPrintJobPosID = glAddNewWorkprocessEntry(oClientInfo, lPPSPrintJobID, lPPSOrderID, oPos.oMember.lProp("PPSOrderPosID"), 0, 0, 1, 0, "", 0, 0);
                            // After the rows, StatePrint of the workprocess is set to cQuantity
                            // itself rather than raised by it.
                            if (lPPSPrintJobPosID == 0)
                                return false;
                        }

                        //Setze Startmenge auf gedruckte Menge
                        if (!PPSOrderPosStateFunctions.gbSetOrderPosPrintState(oClientInfo, oPos, cQuantity))
                            return false;
                    }
                    //Komponentenmenge für Positionen berechnen
                    cSubQuantity = cQuantity / oPos.oMember.cProp("BaseComponentQuantity");
                }
                else
                    //Komponentenmenge für Positionen berechnen
                    cSubQuantity = cQuantity;

                //Unterpositionen drucken wenn Stragglermenge > 0
                if (cSubQuantity != 0)
                {
                    //Untergeordnete Komponenten
                    foreach (PPSOrderPos oPosChild in oPositions)
                    {
                    // The child walk is skipped when the propagated quantity is 0. A zero
                    // BaseComponentQuantity raises in the division above and ends in the catch.
                    if (!mbCreateWorkprocessEntries(oClientInfo, lPPSOrderID, oPosChild, oPosChild.oPositions, cSubQuantity * oPosChild.oMember.cProp("BaseComponentQuantity"), lPPSPrintJobID, lMainPPSOrderID, bWithRelatingSuborders, lPrintVariantID))
                        return false;
                    }
                }

                // The subtree was handled without a failure.
                return true;
            }
            catch (Exception e)
            {
                // This logs the error and returns false, and glCreatePrintEntries rolls back.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Erzeugen der Arbeitsgangeinträge ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Fügt einen Eintrag im Printformular hinzu
        /// </summary>
        /// <param name="oClientInfo"></param>
		/// <param name="lPPSPrintJobID"></param>
		/// <param name="lPPSOrderID"></param>
        /// <param name="PPSOrderPosID"></param>
        /// <returns></returns>
        public static int glAddNewWorkprocessEntry(ClientInfo oClientInfo, int lPPSPrintJobID, int lPPSOrderID, int lPPSOrderPosID, int lPPSOrderPosTimeID, int lResourceID, int lTimeTypeID, decimal cTimeValue, string sTimeUnit, decimal cBaseTimeValue, decimal cTimeFactor)
        {
            // Validation failures and exceptions both return 0.
            try
            {
                int lPPSPrintJobPosID;
                string sql;



                //Prüfung auf gültigkeit
                if (lPPSOrderID == 0)
                {
                    // The checks run before a record ID is reserved. Resource and time ID may be
                    // 0, as in the placeholder row for workprocesses without times.
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Druckposition wurde kein Produktionsauftrag übergeben."));
                    return 0;
                }
                //Prüfung auf gültigkeit
                if (lPPSOrderPosID == 0)
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Druckposition wurde keine Auftragsposition übergeben."));
                    return 0;
                }
                //Prüfung auf gültigkeit
                if (lTimeTypeID == 0)
                {
                    // A time type of 0 is rejected, which is why the placeholder row passes 1.
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Druckposition wurde kein Zeittyp übergeben."));
                    return 0;
                }
                //Prüfung auf gültigkeit
                if (lPPSPrintJobID == 0)
                {
                    // A row without a job could not be found or removed by gbDeletePrintJob.
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Druckposition wurde kein Druckauftrag übergeben."));
                    return 0;
                }

               
                // Workprocess rows share the table and the ID sequence with stock rows, and they
                // leave Quantity unset.
                lPPSPrintJobPosID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSPrintJobPositions");
                sql = "INSERT tdPPSPrintJobPositions(PPSPrintJobPosID,PPSPrintJobID,PPSOrderID,PPSOrderPosID,PPSOrderPosTimeID,ResourceID,TimeTypeID,TimeValue,TimeUnit,BaseTimeValue,BaseTimeUnit,TimeFactor) ";
                // The placeholders are closed by $ on both sides, so replacing $1$ does not touch
                // $10$, $11$ or $12$.
                sql = sql + "VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$,$10$,$11$,$12$)";
                sql = StringFunctions.Replace(sql, "$1$", lPPSPrintJobPosID);
                sql = StringFunctions.Replace(sql, "$2$", lPPSPrintJobID);
				sql = StringFunctions.Replace(sql, "$3$", lPPSOrderID);
				sql = StringFunctions.Replace(sql, "$4$", lPPSOrderPosID);
				sql = StringFunctions.Replace(sql, "$5$", lPPSOrderPosTimeID);
                sql = StringFunctions.Replace(sql, "$6$", lResourceID);
                sql = StringFunctions.Replace(sql, "$7$", lTimeTypeID);
                sql = StringFunctions.Replace(sql, "$8$", DataTypeFunctions.Str(cTimeValue));
                sql = StringFunctions.Replace(sql, "$9$", DataTools.gsStr2Sql(sTimeUnit));
                sql = StringFunctions.Replace(sql, "$10$", DataTypeFunctions.Str(cBaseTimeValue));
                // BaseTimeUnit is always written as the literal "s", whatever the source unit is.
                sql = StringFunctions.Replace(sql, "$11$", DataTools.gsStr2Sql("s"));
                sql = StringFunctions.Replace(sql, "$12$", DataTypeFunctions.Str(cTimeFactor));
                DataMethods2.glDBExecute(oClientInfo, sql);
                // This returns the reserved row ID, which is nonzero on success.
                return lPPSPrintJobPosID;
            }
            catch (Exception e)
            {
                // The exception text is appended to the translated message.
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bei dem Einfügen einer Druckposition ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return 0;
            }
        }

        #region public methods for druckauftrag
        
        /// <summary>
        /// Erzeugt einen neuen Druckauftrag
        /// </summary>
        /// <param name="oclientinfo"></param>
        /// <returns></returns>
        public static int glGetPPSPrintJobID(ClientInfo oclientinfo, int lPPSOrderID, decimal cQuantity)
        {
            // Failures are logged and return 0, which glCreatePrintEntries takes as its own
            // result.
            try
            {
                int lPPSPrintJobID;
                string sql;

                // This reserves the job ID that later becomes the PPSPrintJobID of every row.
                lPPSPrintJobID = RecordID.glGetNextRecordID(oclientinfo, "tdPPSPrintJobs");
				sql = "INSERT tdPPSPrintJobs(PPSPrintJobID,PrintDate,PrintUser,MainPPSOrderID, Quantity) VALUES($1$,$2$,$3$,$4$,$5$)";
                sql = StringFunctions.Replace(sql, "$1$", lPPSPrintJobID);
                // The job header records the current local time, the current user, the main order
                // and the requested quantity.
                sql = StringFunctions.Replace(sql, "$2$", DataTools.gsDateTime2Sql(DateTime.Now));
                sql = StringFunctions.Replace(sql, "$3$", DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser));
				sql = StringFunctions.Replace(sql, "$4$", lPPSOrderID);
                sql = StringFunctions.Replace(sql, "$5$", DataTypeFunctions.Str(cQuantity));
                // The insert runs in whatever transaction the caller opened, so a rollback in
                // glCreatePrintEntries removes it too.
                DataMethods2.glDBExecute(oclientinfo, sql);
                return lPPSPrintJobID;
            }
            catch (Exception e)
            {
                // The exception text is appended to the translated message.
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Einfügen einer Druckauftrags ist ein unbekannter Fehler aufgeteten:") + e.Message);
                return 0;
            }
        }
        
        /// <summary>
        /// Fügt einen Report zu einer Druckvariante hinzu
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPrintVariantID"></param>
        /// <param name="lCustomReportID"></param>
        /// <returns></returns>
        public static int glAddPrintVariantReport(ClientInfo oClientInfo, int lPrintVariantID, int lCustomReportID)
        {
            // This returns the new assignment ID, or 0 after logging an exception.
            try
            {
                int lPrintVariantReportID;
                string sql;

                // The next ID of tdPPSPrintVariantReports becomes the new assignment row's key.
                lPrintVariantReportID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSPrintVariantReports");
                // No duplicate check is made here, unlike the check gbUpdatePrintVariantReport
                // makes on report fields.
                sql = "INSERT tdPPSPrintVariantReports(PrintVariantReportID,PrintVariantID,CustomReportID) VALUES($1$,$2$,$3$)";
                sql = StringFunctions.Replace(sql, "$1$", lPrintVariantReportID);
                sql = StringFunctions.Replace(sql, "$2$", lPrintVariantID);
                sql = StringFunctions.Replace(sql, "$3$", lCustomReportID);
                DataMethods2.glDBExecute(oClientInfo, sql);
                return lPrintVariantReportID;
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Unbekannter Fehler beim Hinzufügen eines Report zur Druckvariante") + e.Message);
                return 0;
            }
        }
        
        /// <summary>
        /// Fügt einen leeren Report zu einer Druckvariante hinzu
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPrintVariantID"></param>
        /// <returns></returns>

        public static int glAddPrintVariantReportEmpty(ClientInfo oClientInfo, int lPrintVariantID)
        {
            // This returns the new row ID, or 0 after logging an exception.
            try
            {
                int lPrintVariantReportID;
                string sql;

                lPrintVariantReportID = RecordID.glGetNextRecordID(oClientInfo, "tdPPSPrintVariantReports");
                // Only the key and the variant are written. The report columns are left to the
                // table's defaults and are set later through gbUpdatePrintVariantReport.
                sql = "INSERT tdPPSPrintVariantReports(PrintVariantReportID,PrintVariantID) VALUES($1$,$2$)";
                sql = StringFunctions.Replace(sql, "$1$", lPrintVariantReportID);
                sql = StringFunctions.Replace(sql, "$2$", lPrintVariantID);
                DataMethods2.glDBExecute(oClientInfo, sql);
                return lPrintVariantReportID;
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Unbekannter Fehler beim Hinzufügen eines Report zur Druckvariante") + e.Message);
                return 0;
            }
        }
        /// <summary>
        /// Löscht einen Report aus einer Druckvariante
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPrintVariantReportID"></param>
        /// <returns></returns>

        public static bool gbDeletePrintVariantReport(ClientInfo oClientInfo, int lPrintVariantReportID)
        {
            try
            {
                string sql;

                // The where clause matches exactly one assignment by its ID.
                sql = "PrintVariantReportID=$1$";
                sql = StringFunctions.Replace(sql, "$1$", lPrintVariantReportID);
                // This returns true even when no row matched.
                DataMethods2.glDBDelete(oClientInfo, "tdPPSPrintVariantReports", sql);
                return true;
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Unbekannter Fehler beim löschen eines Report aus der Druckvariante") + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Aktualisiert einen Report einer Druckvariante
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lPrintVariantReportID"></param>
        /// <returns></returns>
        public static bool gbUpdatePrintVariantReport(ClientInfo oClientInfo, int lPrintVariantReportID, string sField, string sValue)
        {
            // Any exception is logged and false is returned.
            try
            {
                string sql,sql2;
                // This where clause identifies the row to update. It is also used to look up the
                // row's variant.
                sql = "PrintVariantReportID=$1$";
                sql = StringFunctions.Replace(sql, "$1$", lPrintVariantReportID);

                //Feldname darf nur ein einfacher Bezeichner sein
                if (!Regex.IsMatch(sField, "^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    // A name that is not a plain identifier is rejected before it is placed
                    // unquoted into SQL.
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Ungültiger Feldname."));
                    return false;
                }

                // This assignment is used both as the SET clause and, in the duplicate check, as a
                // filter.
                sql2 = sField + " = " + DataTools.gsStr2Sql(sValue);

                //Check auf doppelte Eintragung geht nur für Custom und Smartreports
                if (sField.ToLower() == "customreportid" || sField.ToLower() == "smartreportid")
                {
                    // The duplicate check is limited to the variant that owns the row being
                    // updated.
                    int iPrintVariantID = DataMethods.glGetDBValue(oClientInfo, "PrintVariantID", "tdPPSPrintVariantReports", sql);
                    // Any row of that variant with the new value counts, including this row. So
                    // setting a value the row already holds is also refused.
                    if (DataMethods.gbDBExists(oClientInfo, "*", "tdPPSPrintVariantReports", DataTools.gsClauseAnd("PrintVariantID=" + iPrintVariantID.ToString(), sql2)))
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Report darf nicht doppelt zugeordnet werden."));
                        return false;
                    }
                }

                // The single field is updated for the row matched by ID.
                DataMethods2.glDBUpdate(oClientInfo, "tdPPSPrintVariantReports", sql2, sql);
                return true;
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Unbekannter Fehler beim aktualisieren eines Report aus der Druckvariante") + e.Message);
                return false;
            }
        }
        
        
        /// <summary>
        /// Reads PPSSubOrderPrintType from the order's configuration. 1 gives false and 2 gives
        /// true. Any other value falls back to whether DefaultKeepTogetherStandardComponents is
        /// nonzero.
        /// </summary>
        public static bool gbPrintPPSWithSubOrders(ClientInfo oClientInfo, int lPPSOrderID)
        {
            int lPPSSubOrderPrintType;
            // An order that is not found gives a configuration ID of whatever glGetDBValue
            // returns, and the properties are read for that.
            int iPPSOrderConfigID = DataMethods.glGetDBValue(oClientInfo, "PPSOrderConfigID", "tdPPSOrders", "PPSOrderID=" + lPPSOrderID.ToString());
            lPPSSubOrderPrintType = PPSOrderFunctions.glGetPPSProperty(oClientInfo, "PPSSubOrderPrintType", 0, iPPSOrderConfigID);
            switch (lPPSSubOrderPrintType) {
                // wfPPSSubOrderPrintNever
                case 1:
                    return false;
                // wfPPSSubOrderPrintAlways:
                case 2:
                    return true;
                // wfPPSSubOrderPrintOriginal:
                    default:
                    // Only reached for values other than 1 and 2, including the default 0 returned
                    // when the property is missing.
                    if (PPSOrderFunctions.glGetPPSProperty(oClientInfo, "DefaultKeepTogetherStandardComponents", 0, iPPSOrderConfigID) == 0)
                        return false;
                    else
                        return true;
            }
        }
        #endregion
    }
}
