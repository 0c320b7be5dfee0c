/*
 * Keeps one scratch row per user and production order in tsTempPPSOrderEdit, holding entered
 * quantities for the open states 2, 3, 5 and print. gbSetQuantity writes the four values: it
 * updates the row when one exists for the current user and order, and inserts it otherwise.
 * gbClearEntries deletes that row. Both methods report exceptions through the client's error list
 * and return false instead of throwing.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;

namespace dorrador.TalsaLor.PPS.PPSOrders
{
    public class PPSOrderEditFunctions
    {
        public static bool gbClearEntries(ClientInfo oclientinfo, int lPPSOrderID)
        {
            try
            {
                // Scoped to the current user's initials, so other users editing the same order
                // keep their entries.
                DataMethods2.glDBDelete(oclientinfo, "tsTempPPSOrderEdit", "UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser) + " and PPSOrderID=" + lPPSOrderID.ToString());
                return true;
            }
            catch (Exception ex)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei dem Löschen der Erfassungseinträge:") + ex.Message);
                return false;
            }
        }

        public static bool gbSetQuantity(ClientInfo oclientinfo, int lPPSOrderID, decimal cOpenState2, decimal cOpenState3, decimal cOpenState5, decimal cOpenStatePrint)
        {
            try
            {
                // Performs an upsert in two statements: an existence check on user and order, then
                // either UPDATE or INSERT. The row count per user and order therefore stays at one
                // as long as every write goes through here.
                if (DataMethods.gbDBExists(oclientinfo, "PPSOrderID", "tsTempPPSOrderEdit", "UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser)+ " and PPSOrderID=" + lPPSOrderID.ToString()))
                    DataMethods2.glDBUpdate(oclientinfo, "tsTempPPSOrderEdit", "OpenState2=" + DataTypeFunctions.Str(cOpenState2)+",OpenState3=" + DataTypeFunctions.Str(cOpenState3)+",OpenState5=" + DataTypeFunctions.Str(cOpenState5)+",OpenStatePrint=" + DataTypeFunctions.Str(cOpenStatePrint),
                        "UserInitials=" + DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser) + " and PPSOrderID=" + lPPSOrderID.ToString());
                else
                {
                    // The $n$ markers are placeholders. Each is replaced by its already formatted
                    // value below, in order, before the statement runs.
                    String sSql= "INSERT tsTempPPSOrderEdit(UserInitials,PPSOrderID,OpenState2,OpenState3,OpenState5,OpenStatePrint) VALUES($1$,$2$,$3$,$4$,$5$,$6$)";

                    sSql= StringFunctions.Replace(sSql, "$1$", DataTools.gsStr2Sql(oclientinfo.oClientProperties.sCurrentUser));
                    // The order ID is an int and is substituted without quoting.
                    sSql = StringFunctions.Replace(sSql, "$2$", lPPSOrderID);
                    sSql = StringFunctions.Replace(sSql, "$3$", DataTypeFunctions.Str(cOpenState2));
                    sSql = StringFunctions.Replace(sSql, "$4$", DataTypeFunctions.Str(cOpenState3));
                    sSql = StringFunctions.Replace(sSql, "$5$", DataTypeFunctions.Str(cOpenState5));
                    sSql = StringFunctions.Replace(sSql, "$6$", DataTypeFunctions.Str(cOpenStatePrint));
              
                    DataMethods2.glDBExecute(oclientinfo, sSql);
                }
                    
                return true;
            }
            catch (Exception ex)
            {
                oclientinfo.oErrors.bAdd(Dictionary.gsTranslate(oclientinfo, "unbekannter Fehler bei dem Setzen der Erfassungsmengen:") + ex.Message);
                return false;
            }
        }
    }
}
