using System.IO;
using System.Text;

namespace dorrador.Sys.Tools
{
    /// <summary>Memory stream that takes text (UTF-8, or UTF-16 when bUnicode) for binary fields.</summary>
    public class BinMemoryStream : MemoryStream
    {
        public void Write(string sText, bool bUnicode = false)
        {
            byte[] aby = (bUnicode ? Encoding.Unicode : new UTF8Encoding(false)).GetBytes(sText ?? "");
            Write(aby, 0, aby.Length);
        }
    }
}
