// Stands in for the server's printers: a print job is written as a file into the printer's spool folder.
using System;
using System.IO;
using System.Linq;

namespace dorrador.Stubs.PrintServer
{
    /// <summary>
    /// Spool folder: %DORRADOR_PRINT_SPOOL% (else the temp folder)\dorrador-print\&lt;printer&gt;\; each job is
    /// "&lt;yyyyMMddHHmmssfff&gt;_&lt;title&gt;.pdf".
    /// </summary>
    public static class ServerPrinter
    {
        public static string gsSpoolFolder(string sPrinterName) =>
            Path.Combine(Environment.GetEnvironmentVariable("DORRADOR_PRINT_SPOOL") ?? Path.Combine(Path.GetTempPath(), "dorrador-print"), msClean(sPrinterName));

        /// <summary>Queues the PDF on the printer; false without a printer name or data.</summary>
        public static bool gbPrint(string sPrinterName, string sTitle, byte[] abyPDF)
        {
            if (string.IsNullOrEmpty(sPrinterName) || abyPDF == null || abyPDF.Length == 0) return false;
            string sFolder = gsSpoolFolder(sPrinterName);
            Directory.CreateDirectory(sFolder);
            File.WriteAllBytes(Path.Combine(sFolder, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + "_" + msClean(sTitle) + ".pdf"), abyPDF);
            return true;
        }

        private static string msClean(string s) => new string((s ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
    }
}
