/*
 * Wraps a StreamWriter passed in by internal code; WriteLine always appends CR LF whatever the
 * platform, and Close disposes the writer.
 */
using System.IO;

namespace dorrador.Sys.FileObjects
{
    /// <summary>Text file opened for writing.</summary>
    public class FileWriter
    {
        private readonly StreamWriter moWriter;
        internal FileWriter(StreamWriter oWriter) { moWriter = oWriter; }
        public void Write(string s) => moWriter.Write(s);
        public void WriteLine(string s) => moWriter.Write(s + "\r\n");
        public void Close() => moWriter.Dispose();
    }
}
