// Stands in for the print form engine (designed form layouts): writes the document as plain text lines into a PDF.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace dorrador.Stubs.PrintServer
{
    /// <summary>Renders a title and text lines as a simple A4 PDF (Helvetica, 50 lines a page).</summary>
    public static class PdfRenderer
    {
        public static byte[] gabRender(string sTitle, IList<string> colLines)
        {
            var colPages = new List<string>();
            var oPage = new StringBuilder();
            int lLine = 0;
            for (int i = -1; i < colLines.Count; i++)
            {
                if (lLine == 50) { colPages.Add(oPage.ToString()); oPage.Clear(); lLine = 0; }
                string sText = i < 0 ? sTitle : colLines[i];
                oPage.AppendFormat(CultureInfo.InvariantCulture, "BT /F1 {0} Tf 50 {1} Td ({2}) Tj ET\n", i < 0 ? 14 : 10, 800 - lLine * 15, msEscape(sText));
                lLine++;
            }
            colPages.Add(oPage.ToString());
            // Objects: 1 catalog, 2 pages, 3 font, then page/content pairs.
            var colObjects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "", "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>" };
            var oKids = new StringBuilder();
            foreach (string sContent in colPages)
            {
                int lPageObj = colObjects.Count + 1;
                oKids.Append(lPageObj).Append(" 0 R ");
                colObjects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (lPageObj + 1) + " 0 R >>");
                colObjects.Add("<< /Length " + Encoding.GetEncoding(1252).GetByteCount(sContent) + " >>\nstream\n" + sContent + "endstream");
            }
            colObjects[1] = "<< /Type /Pages /Kids [" + oKids + "] /Count " + colPages.Count + " >>";
            var oStream = new MemoryStream();
            var oEnc = Encoding.GetEncoding(1252);
            var colOffsets = new List<long>();
            void Write(string s) { byte[] a = oEnc.GetBytes(s); oStream.Write(a, 0, a.Length); }
            Write("%PDF-1.4\n");
            for (int i = 0; i < colObjects.Count; i++) { colOffsets.Add(oStream.Length); Write((i + 1) + " 0 obj\n" + colObjects[i] + "\nendobj\n"); }
            long lXref = oStream.Length;
            Write("xref\n0 " + (colObjects.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long l in colOffsets) Write(l.ToString("0000000000") + " 00000 n \n");
            Write("trailer\n<< /Size " + (colObjects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + lXref + "\n%%EOF\n");
            return oStream.ToArray();
        }

        private static string msEscape(string s) => (s ?? "").Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)").Replace("\r", " ").Replace("\n", " ");
    }
}
