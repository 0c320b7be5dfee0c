using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.FrontendApp.AspGeneral.FileImport
{
    public static class FileImportTools
    {
        /// <summary>Dokumentenpfad + \ + Unterverzeichnis</summary>
        public static string gsGetDocumentFilePath(ClientInfo oClientInfo, string sSubDir)
        {
            return oClientInfo.sDocPath.TrimEnd('\\', '/') + "\\" + sSubDir.Replace("/", "\\");
        }

        /// <summary>All files of the folder (with its subfolders when asked); none when the folder is missing.</summary>
        public static List<FileInfo> goGetFileInfoList(string sFolder, bool bWithSubFolders)
        {
            var oDir = new DirectoryInfo(sFolder);
            if (!oDir.Exists) return new List<FileInfo>();
            return new List<FileInfo>(oDir.GetFiles("*", bWithSubFolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly));
        }

        /// <summary>Settings from their DlgParams XML; empty XML gives default settings.</summary>
        public static FileImportSettings GetFileImportSettings(string sXml)
        {
            if (string.IsNullOrWhiteSpace(sXml)) return new FileImportSettings();
            using (var oReader = new StringReader(sXml)) return (FileImportSettings)new XmlSerializer(typeof(FileImportSettings)).Deserialize(oReader);
        }

        /// <summary>Log main entry of an import run (tdProductDocumentImport); returns its ImportID.</summary>
        public static int glAddDocumentImportMainLog(ClientInfo oClientInfo, FileImportSettings oSettings)
        {
            int lID = RecordID.glGetNextRecordID(oClientInfo, "tdProductDocumentImport");
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdProductDocumentImport (ImportID, ImportDesc, ImportDate, UserName, Settings) VALUES (@ID,@Desc,@Date,@User,@Settings)",
                new QueryParams("ID", lID).AddParamString("Desc", oSettings.ImportDescription).AddParamDateTime("Date", System.DateTime.Now)
                .AddParamString("User", oClientInfo.oClientProperties.sCurrentUser).AddParamString("Settings", oSettings.ToString()));
            return lID;
        }

        /// <summary>Product fields the templates may name as {Field}.</summary>
        private static List<FieldTemplatePlaceholder> moGetProductPlaceholders() =>
            new[] { "ProductNumber", "Matchcode", "Name1", "Name2", "ProductGroup" }.Select(s => new FieldTemplatePlaceholder { Placeholder = "{" + s + "}", SQLField = "tdProducts." + s }).ToList();

        /// <summary>Imports the files of the recordset (first field: full file name): extension check, mapping, import and log.</summary>
        public static BulkFileImportHandler goProcessFileBulkImport(ClientInfo oClientInfo, FileImportSettings oSettings, FastRecordset frsFiles)
        {
            var oHandlers = new Dictionary<string, FileImportHandler>();
            while (!frsFiles.EOF)
            {
                oHandlers[frsFiles.Fields[0].sValue] = new FileImportHandler(frsFiles.Fields[0].sValue);
                frsFiles.MoveNext();
            }
            var oBulk = new BulkFileImportHandler(oClientInfo, oHandlers, moGetProductPlaceholders(), oSettings);
            oBulk.CheckAllFileExtentions();
            oBulk.MapAllFilesToProducts();
            oBulk.ImportAllFiles();
            return oBulk;
        }

        /// <summary>Tells the chosen user by a task that the planned import is done.</summary>
        public static int mCreateProcessReadyTask(ClientInfo oClientInfo, FileImportSettings oSettings)
        {
            if (string.IsNullOrEmpty(oSettings.ProcessReadyTaskUser)) return 0;
            return Tasks.glCreateEntityTask(oClientInfo, Dictionary.gsTranslate(oClientInfo, "Dokumenten-Import abgeschlossen") + ": " + oSettings.ImportDescription, oSettings.ProcessReadyTaskUser, "", null,
                Dictionary.gsTranslate(oClientInfo, "Der geplante Import der Artikel-Dokumente wurde ausgeführt (Import-Nr.") + " " + oSettings.ImportLogMainID + ").");
        }
    }
}
