using System.IO;

namespace dorrador.Sys.FileObjects
{
    /// <summary>Text file opened for reading.</summary>
    public class FileReader
    {
        private readonly StreamReader moReader;
        internal FileReader(StreamReader oReader) { moReader = oReader; }
        public string ReadAll() => moReader.ReadToEnd();
        /// <summary>Next line, or null at the end of the file.</summary>
        public string ReadLine() => moReader.ReadLine();
        public void Close() => moReader.Dispose();
    }
}
