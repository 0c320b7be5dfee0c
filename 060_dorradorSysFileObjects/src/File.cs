using System.IO;
using System.Linq;

namespace dorrador.Sys.FileObjects
{
    /// <summary>A file of a folder.</summary>
    public class File
    {
        private readonly FileInfo moFile;
        internal File(FileInfo oFile) { moFile = oFile; }
        public string Name => moFile.Name;
        public string Path => moFile.FullName;
        public bool bReadOnly { get => moFile.IsReadOnly; set => moFile.IsReadOnly = value; }

        /// <summary>Replaces characters that are not allowed in file names (on Windows or here) by '_'.</summary>
        public static string gsCleanFileName(string sName)
        {
            char[] aBad = System.IO.Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToArray();
            return new string(sName.Select(c => aBad.Contains(c) || c < ' ' ? '_' : c).ToArray());
        }
    }
}
