/*
 * Fills the work table tdProductDocumentImportPlan with one row per file found in the settings'
 * process folder, optionally including subfolders. Each row gets a fresh EntryID from RecordID and
 * the file's full path. After every insert, a shared preference for user "*" is read. When it
 * equals -1, the preference row is deleted and the whole table cleared, so a cancelled run leaves
 * neither a partial plan nor a pending cancel request.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;

namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    public class FileImportProcessPlan
    {
        public FileImportSettings oFileImportSettings { get; set; }
        public ClientInfo oClientInfo { get; set; }

        public FileImportProcessPlan(ClientInfo oClientInfo, FileImportSettings oFileImportSettings)
        {
            this.oClientInfo = oClientInfo;
            this.oFileImportSettings = oFileImportSettings;
        }

        public static void gClearProcessTable(ClientInfo oClientInfo)
        {
            // The "1=1" clause removes every row in the table, not only rows written by the
            // current run.
            DataMethods2.glDBDelete(oClientInfo, "tdProductDocumentImportPlan", "1=1");
        }

        public void gFillProcessTable()
        {
            string sFolder = this.oFileImportSettings.GetProcessFolderPath(this.oClientInfo);
            List<FileInfo> oFileInfoList = FileImportTools.goGetFileInfoList(sFolder, oFileImportSettings.WithSubFolders);
            string sFields = "EntryID, FileFullName";
            string sValues = "";
            int lEntryID = 0;
            foreach (var oFile in oFileInfoList)
	        {
                lEntryID = RecordID.glGetNextRecordID(oClientInfo, "tdProductDocumentImportPlan");
                sValues = lEntryID.ToString() + "," + oFile.FullName.gs2Sql();

                DataMethods2.glDBExecute(this.oClientInfo, "INSERT INTO tdProductDocumentImportPlan (" + sFields + ") VALUES (" + sValues + ")");
                // Checked after the insert, so at least one row is written before a cancel takes
                // effect. An empty folder never reads the preference.
                if (User.glGetUserPreference(this.oClientInfo, "CancelFillProcessPlanTable", false, false, 0, "*") == -1)
                {
                    DataMethods2.glDBDelete(this.oClientInfo, "tsUserPreferences", "UserName= '*' AND Preference like 'CancelFillProcessPlanTable'");
                    gClearProcessTable(this.oClientInfo);
                    return;
                }
	        }
        }
    }
}
