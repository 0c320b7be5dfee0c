/*
 * Copies a user's temporary confirmation cost rows into the cost journal and deletes journal cost
 * rows again. gbSaveCosts reads the rows in tsTempPPSConfirmCosts for one order position and the
 * current user. It gives each row a new record ID, links it to the given journal, and inserts it
 * into tdPPSJournalCosts. gbDeleteCosts removes the journal costs of a position. Both methods
 * catch every exception, add a translated message to the client's error list and return false, so
 * callers must check the result rather than expect a throw.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    public class PPSOrderConfirmCostFunctions
    {
        public static bool gbSaveCosts(ClientInfo oclientinfo, int lPPSOrderID, int lPPSOrderPosID, int lPPSJournalID)
        {
            Recordset rs;
            Recordset rsNew;
            DynamicObject oCost;
            String sFields="";
            String sValues="";
            int lID;
            
            try
            {
                
                // The filter 1=2 matches no rows, so this recordset only supplies the target
                // table's columns to gbBuildInsertExpression.
                rsNew= DataMethods.grsGetDBRecordset(oclientinfo, "*", "tdPPSJournalCosts", "1=2");
                rs = DataMethods.grsGetDBRecordset(oclientinfo, "*", "tsTempPPSConfirmCosts", "PPSOrderPosID=" + lPPSOrderPosID.ToString() + " AND UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser));
                while (!rs.EOF)
                {
                    sFields="";
                    sValues="";

                    // A new key is drawn for every copied row, so a temp row never keeps its own
                    // ID in the journal.
                    lID = RecordID.glGetNextRecordID(oclientinfo, "tdPPSJournalCosts");

                    oCost = new DynamicObject();

                    // gbInit copies the temp row's columns. The two set_Prop calls then overwrite
                    // the key and journal link, so copied values cannot collide with them.
                    DynamicObjectTools.gbInit(oCost, rs);
                    oCost.set_Prop("PPSJournalCostPosID", lID);
                    oCost.set_Prop("PPSJournalID", lPPSJournalID);
                    // The field and value lists are reset at the top of each pass because they are
                    // passed by ref and filled here.
                    DynamicObjectTools.gbBuildInsertExpression(oclientinfo, oCost, rsNew, "",  ref sFields, ref sValues);
                    
                    String sSql= "INSERT tdPPSJournalCosts("+sFields+") VALUES("+sValues+")";
                    DataMethods2.glDBExecute(oclientinfo, sSql);

                    rs.MoveNext();
                }



                return true;
            }
            catch (Exception ex)
            {
                // The original exception message is appended after the translated text.
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Erstellen der Journaleinträge (Kosten) ist ein unbekannter Fehler aufgeteten:") + ex.Message);
                return false;
            }
        }

        public static bool gbDeleteCosts(ClientInfo oclientinfo, int lPPSOrderID, int lPPSOrderPosID)
        {
            try
            {
                // Removes journal costs by position only, whatever journal or user wrote them.
                DataMethods2.glDBDelete(oclientinfo, "tdPPSJournalCosts", "PPSOrderPosID=" + lPPSOrderPosID.ToString());
                return true;
            }
            catch (Exception ex)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "Bei dem Löschen der Journalneinträge (Kosten) ist ein unbekannter Fehler aufgeteten:") + ex.Message);
                return false;
            }
        }

    }
}
