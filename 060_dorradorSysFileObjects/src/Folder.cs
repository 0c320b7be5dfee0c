/*
 * Wraps a DirectoryInfo. Files and SubFolders query the disk again on each read and return lists
 * of new File or Folder wrappers, filled at once.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace dorrador.Sys.FileObjects
{
    /// <summary>A folder with its files and sub folders.</summary>
    public class Folder
    {
        private readonly DirectoryInfo moDir;
        internal Folder(DirectoryInfo oDir) { moDir = oDir; }
        public string Name => moDir.Name;
        public IEnumerable<File> Files => moDir.GetFiles().Select(o => new File(o)).ToList();
        public IEnumerable<Folder> SubFolders => moDir.GetDirectories().Select(o => new Folder(o)).ToList();
    }
}
