/*
 * Turns the current user's temporary time confirmations for one order position into journal time
 * records, and can delete a position's journal times again. For each temporary row, gbSaveTimes
 * builds a record with a new ID, the given journal ID and a wage converted to base time units. It
 * inserts that record and then stamps the matching pre-confirmation rows with the new ID. Both
 * methods report failures by adding a translated message to the client's error collection and
 * returning false rather than throwing.
 */
using System;
using sdot = dorrador.Sys.Tools.DynamicObject;
using sdus = dorrador.Sys.Data.DynamicObjectTools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    public class PPSOrderConfirmTimeFunctions
    {
        
        /// <summary>
        /// übernimmt die Zeitenerfassung zu einem gewählten Auftrag/Position/Journal Eintrag
        /// </summary>
        public static bool gbSaveTimes(Sys.Data.ClientInfo oclientinfo, Int32 lPPSOrderID, Int32 lPPSOrderPosID, Int32 lPPSJournalID)
        {
            Sys.Data.Recordset rs_PPSOrderConfirmTimes;
            Sys.Tools.DynamicObject o_PPSOrderConfirmTime;
            Sys.Data.Recordset rs_PPSJournalTimes;
            string sFields_tdPPSJournalTimes = "";
            string sValues_tdPPSJournalTimes = "";


            // The helper query uses the always-false condition 1=2, so it returns no rows, only
            // the column layout of tdPPSJournalTimes, which later limits which fields go into the
            // insert.
            try
            {
                //Request Structure(TableName)
                //(Hilfsrecordset)
                rs_PPSJournalTimes = Sys.Data.DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdPPSJournalTimes", "1=2", "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                //Request Entries
                rs_PPSOrderConfirmTimes = Sys.Data.DataMethods.grsGetDBRecordset(oclientinfo, "*", "tsTempPPSConfirmTimes",
                    "PPSOrderPosID=" + lPPSOrderPosID + " AND UserInitials=" + Sys.Data.DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser),
                    "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                //Save it!
                while (!rs_PPSOrderConfirmTimes.EOF)
                {                    
                    // The lists are cleared for each row so that each INSERT holds only the
                    // current row's fields and values.
                    sFields_tdPPSJournalTimes = "";
                    sValues_tdPPSJournalTimes = "";

                    //ID-Generierung und NextID
                    Int32 iNextID = dorrador.Sys.Data.RecordID.glGetNextRecordID(oclientinfo, "tdPPSJournalTimes");

                    //Fill in F.Construction
                    o_PPSOrderConfirmTime = new sdot();
                    // The record is first filled from the temporary row, and only then are the ID,
                    // journal and base wage set, so these values replace anything copied from the
                    // source columns.
                    sdus.gbInit(o_PPSOrderConfirmTime, rs_PPSOrderConfirmTimes);
                    o_PPSOrderConfirmTime.set_Prop("PPSJournalTimePosID", iNextID);
                    o_PPSOrderConfirmTime.set_Prop("PPSJournalID", lPPSJournalID);
                    //(Umschlüsseln der Preise auf Basiseinheiten!)
                    o_PPSOrderConfirmTime.set_Prop("WagePerBaseTime", PPSOrderScheduleFunctions.gcConvert2TargetTimeValue(oclientinfo, rs_PPSOrderConfirmTimes.get_Item("WagePerTime").cValue, rs_PPSOrderConfirmTimes.get_Item("WageTimeUnit").sValue));

                    //Fetch the Fieldlists
                    sdus.gbBuildInsertExpression(oclientinfo, o_PPSOrderConfirmTime, rs_PPSJournalTimes, "", ref sFields_tdPPSJournalTimes, ref sValues_tdPPSJournalTimes);
                    string sSQL = "INSERT tdPPSJournalTimes(" + sFields_tdPPSJournalTimes + ") VALUES(" + sValues_tdPPSJournalTimes + ")";
                    // After the insert, pre-confirmation rows for the same time, resource and time
                    // type that are still marked -1 get the new ID in ConfirmedMode. A later run
                    // no longer matches them on -1.
                    Sys.Data.DataMethods2.glDBExecute(oclientinfo, sSQL);

                    //Memorize the Reference
                    Sys.Data.DataMethods2.glDBUpdate(oclientinfo, "tdPPSPreConfirmTimes", "ConfirmedMode=" + iNextID,
                        "PPSOrderPosTimeID=" + rs_PPSOrderConfirmTimes.get_Item("PPSOrderPosTimeID").lValue
                        + " and ResourceID=" + rs_PPSOrderConfirmTimes.get_Item("ResourceID").lValue
                        + " and TimeTypeID=" + rs_PPSOrderConfirmTimes.get_Item("TimeTypeID").lValue + " and ConfirmedMode=-1"
                        );

                    // Advancing the cursor is what ends the loop at EOF.
                    rs_PPSOrderConfirmTimes.MoveNext();
                }

                // True is also returned when no temporary rows matched, because the loop then
                // never runs.
                return true;

            }
            catch (Exception ex)
            {
                oclientinfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oclientinfo, "Bei dem Erstellen der Jourlaneinträge (Zeiten) ist ein unbekannter Fehler aufgeteten:")+ ex.Message);
                return false;
            }


        }

        public static bool gbDeleteTimes(Sys.Data.ClientInfo oclientinfo, Int32 lPPSOrderID, Int32 lPPSOrderPosID)
        {
            try
            {

                // Removes every journal time row of this position, whichever journal it belongs
                // to.
                dorrador.Sys.Data.DataMethods2.glDBDelete(oclientinfo, "tdPPSJournalTimes", "PPSOrderPosID=" + lPPSOrderPosID);

                // The result of glDBDelete is ignored, so true only means no exception occurred.
                return true;
            }
            catch (Exception ex)
            {
                oclientinfo.oErrors.bAdd(dorrador.Sys.Main.Dictionary.gsTranslate(oclientinfo, "Bei dem Löschen der Jourlaneinträge (Zeiten) ist ein unbekannter Fehler aufgeteten:") + ex.Message);
                return false;
            }
        }


    }

}
