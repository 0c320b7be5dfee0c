using System.IO;
using System.Text;

namespace dorrador.Sys.FileObjects
{
    /// <summary>File system access in the manner of the Scripting.FileSystemObject.</summary>
    public class FileSystem
    {
        /// <summary>Turns the Windows separators of the callers into the ones of this system.</summary>
        internal static string gsPath(string sPath) => sPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);

        public static bool FileExists(string sPath) => System.IO.File.Exists(gsPath(sPath));
        public static bool FolderExists(string sPath) => Directory.Exists(gsPath(sPath));

        /// <summary>Deletes a file; bForce also deletes a read-only one.</summary>
        public static void DeleteFile(string sPath, bool bForce = false)
        {
            sPath = gsPath(sPath);
            if (bForce && System.IO.File.Exists(sPath)) System.IO.File.SetAttributes(sPath, FileAttributes.Normal);
            System.IO.File.Delete(sPath);
        }

        /// <summary>Creates the folder (with missing parents).</summary>
        public static Folder CreateFolder(string sPath) => new Folder(Directory.CreateDirectory(gsPath(sPath)));
        public static Folder GetFolder(string sPath) => new Folder(new DirectoryInfo(gsPath(sPath)));
        public static File GetFile(string sPath) => new File(new FileInfo(gsPath(sPath)));
        public static string GetDirectoryName(string sPath) => Path.GetDirectoryName(gsPath(sPath));
        public static string GetFileName(string sPath) => Path.GetFileName(gsPath(sPath));

        public static void CopyFile(string sSource, string sTarget, bool bOverwrite = true) => System.IO.File.Copy(gsPath(sSource), gsPath(sTarget), bOverwrite);

        /// <summary>Copies a folder with all files and sub folders, overwriting existing files.</summary>
        public static void CopyFolder(string sSource, string sTarget)
        {
            DirectoryInfo oSource = new DirectoryInfo(gsPath(sSource));
            string sDest = Directory.CreateDirectory(gsPath(sTarget)).FullName;
            foreach (FileInfo oFile in oSource.GetFiles()) oFile.CopyTo(Path.Combine(sDest, oFile.Name), true);
            foreach (DirectoryInfo oDir in oSource.GetDirectories()) CopyFolder(oDir.FullName, Path.Combine(sDest, oDir.Name));
        }

        public static FileReader OpenTextFile(string sPath) => new FileReader(new StreamReader(gsPath(sPath), Encoding.UTF8, true));
        /// <summary>Creates a text file (UTF-8); an existing file is only replaced when bOverwrite.</summary>
        public static FileWriter CreateTextFile(string sPath, bool bOverwrite = true) => mCreate(sPath, bOverwrite, new UTF8Encoding(false));
        /// <summary>Creates a UTF-16 text file.</summary>
        public static FileWriter CreateTextFileUnicode(string sPath, bool bOverwrite = true) => mCreate(sPath, bOverwrite, Encoding.Unicode);
        public static FileWriter AppendTextFile(string sPath) => new FileWriter(new StreamWriter(gsPath(sPath), true, new UTF8Encoding(false)));

        private static FileWriter mCreate(string sPath, bool bOverwrite, Encoding oEnc)
        {
            return new FileWriter(new StreamWriter(new FileStream(gsPath(sPath), bOverwrite ? FileMode.Create : FileMode.CreateNew), oEnc));
        }
    }
}
