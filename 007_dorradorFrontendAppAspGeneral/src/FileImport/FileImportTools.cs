using System.Collections.Generic;
using System.IO;
using dorrador.Sys.Data;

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
    }
}
