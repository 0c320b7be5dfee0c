/*
 * Extracts a zip archive into a fresh temporary folder, copies that into the destination, and
 * removes the temporary folder in every case. Failures are added to the client's error list and
 * reported as false.
 */
using System;
using System.IO;
using System.IO.Compression;
using dorrador.Sys.Data;
using dorrador.Sys.FileObjects;

namespace dorrador.Sys.Zip
{
    /// <summary>Zip archives.</summary>
    public static class ZipFunctions
    {
        /// <summary>Extracts the zip file into sDestPath (created if missing, existing files overwritten); sDestPath returns the full folder path.</summary>
        public static bool gbExtractZip(ClientInfo oClientInfo, string sZipFile, ref string sDestPath)
        {
            string sTemp = Path.Combine(Path.GetTempPath(), "wfZip" + Guid.NewGuid().ToString("N"));
            try
            {
                ZipFile.ExtractToDirectory(FileSystem.gsPath(sZipFile), sTemp);
                FileSystem.CopyFolder(sTemp, sDestPath);
                // sDestPath is rewritten only after a successful copy, so on failure the caller
                // keeps its original value.
                sDestPath = Path.GetFullPath(FileSystem.gsPath(sDestPath));
                return true;
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(e.Message);
                return false;
            }
            finally
            {
                if (Directory.Exists(sTemp)) Directory.Delete(sTemp, true);
            }
        }
    }
}
