/*
 * Moves every file from configured source folders to target folders on a timer kept in the
 * tdMoveFiles table. OnBefore is the only handler with a body. It selects the rows whose
 * MoveNextTime has passed or is empty, hands each source and target to mbMoveFiles, then pushes
 * MoveNextTime forward by MoveInterval minutes. The table is the only state kept between events,
 * so a row becomes due again only once its new time is reached.
 */
using System;
using dorrador.Sys.Data;

namespace dorrador.TalsaLor.Base.General
{
    public class MoveFiles : Sys.Main.ISysEvents
    {
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref string sMsg)
        {

        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bCancel, ref string sMsg)
        {
            Recordset rst;
            string sMoveKey = "";

            try
            {
                // Rows with a null MoveNextTime count as due, so a newly added entry runs on the
                // first event.
                rst = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdMoveFiles",
                    "MoveNextTime <= " + oClientInfo.oClientApplication.DataTools.gsDateTime2Sql(DateTime.Now) + " or MoveNextTime is null",
                    "", "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

                while (!rst.EOF)
                {
                    sMoveKey = rst.GetItem("MoveKey").sValue;

                    // The boolean result is not checked, so the next time below is written whether
                    // or not the move worked.
                    mbMoveFiles(oClientInfo, rst.GetItem("MoveSource").sValue, rst.GetItem("MoveTarget").sValue);

                    // Example: a MoveInterval of 15 sets MoveNextTime to now plus 15 minutes for
                    // the row with this MoveKey.
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdMoveFiles", "MoveNextTime=" +
                        oClientInfo.oClientApplication.DataTools.gsDateTime2Sql(DateTime.Now.AddMinutes(rst.GetItem("MoveInterval").lValue)),
                        "MoveKey=" + oClientInfo.oClientApplication.DataTools.gsStr2Sql(sMoveKey));

                    rst.MoveNext();
                }
            }
            catch (Exception e)
            {
                // An exception ends the loop. Rows not yet updated keep their old time and stay
                // due for the next event, and sMoveKey names the row being handled when it failed.
                oClientInfo.oSysEvent.LogSysEvent("unbekannter Fehler beim verschieben von Dateien. Schlüssel:" + sMoveKey
                    + Sys.Tools.StringFunctions.vbCrLf() + e.Message);

            }
        }

        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, ref bool bError, ref string sMsg)
        {

        }

        bool mbMoveFiles(ClientInfo oClientInfo, string sMoveSource, string sMoveTarget)
        {
            try
            {
                // A target beginning with "." is rebuilt under the document path plus the
                // encrypted name of the current database, with Mid(sMoveTarget, 1) appended.
                if (Sys.Tools.StringFunctions.Left(sMoveTarget, 1) == ".") sMoveTarget = oClientInfo.sDocPath +
                    "\\" + oClientInfo.oClientApplication.StringTools.gsEncryptString(oClientInfo.oClientProperties.sCurrentDatabase) + Sys.Tools.StringFunctions.Mid(sMoveTarget, 1);
                Sys.FileObjects.Folder Folder = oClientInfo.oClientApplication.FileSystem.GetFolder(sMoveSource);

                if (Folder == null)
                {
                    oClientInfo.oSysEvent.LogSysEvent("Order nicht gefunden:" + sMoveSource);
                    return false;
                }

                // Paths are joined by plain concatenation, so source and target must already end
                // with a separator. Each file is copied with overwrite and only then deleted, so
                // an error during the copy leaves the source file in place.
                foreach (Sys.FileObjects.File aFile in Folder.Files)
                {
                    oClientInfo.oClientApplication.FileSystem.CopyFile(sMoveSource + aFile.Name, sMoveTarget + aFile.Name, true);
                    oClientInfo.oClientApplication.FileSystem.DeleteFile(sMoveSource + aFile.Name, true);
                }
                return true;
            }

            catch (Exception e)
            {
                oClientInfo.oSysEvent.LogSysEvent("unbekannter Fehler beim verschieben von Dateien:" + e.Message);
                return false;
            }
        }
    }
}
