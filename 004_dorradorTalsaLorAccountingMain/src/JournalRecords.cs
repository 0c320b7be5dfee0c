using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Accounting.Main
{
    /// <summary>Writing the journal records (key PosID from RecordID).</summary>
    internal static class JournalRecords
    {
        /// <summary>A record without PosID gets the next one and is inserted, otherwise its row is updated; errors go to oErrors.</summary>
        internal static bool gbSave(ClientInfo oClientInfo, DynamicObject oMember, string sTable)
        {
            int lPosID = oMember.get_lProp("PosID", 0);
            bool bOk;
            if (lPosID == 0)
            {
                lPosID = RecordID.glGetNextRecordID(oClientInfo, sTable);
                oMember.set_Prop("PosID", lPosID);
                bOk = lPosID > 0 && DynamicObjectTools.gbInsertTable(oClientInfo, oMember, sTable, "");
            }
            else
                bOk = DynamicObjectTools.gbUpdateTable(oClientInfo, oMember, sTable, "PosID=" + lPosID, "PosID");
            if (!bOk) oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der Journalposition.") + " " + sTable);
            return bOk;
        }
    }
}
