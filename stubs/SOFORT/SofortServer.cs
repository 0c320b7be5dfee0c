// Stands in for the SOFORT payment API (XML over HTTPS, api.sofort.com/api/xml) on 127.0.0.1: every transaction is unpaid unless gSetPaid says otherwise.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace dorrador.Stubs.SOFORT
{
    /// <summary>
    /// POST &lt;multipay&gt; opens a transaction (answer: transaction, payment_url); POST &lt;transaction_request&gt; answers
    /// its details with the amount paid (0.00 until gSetPaid). A request without the Basic authorization gets error 401.
    /// </summary>
    public sealed class SofortServer : IDisposable
    {
        private readonly HttpListener moListener = new HttpListener();
        private readonly Dictionary<string, decimal> mcolPaid = new Dictionary<string, decimal>();
        private readonly string msPrefix;
        private int mlNext;

        public SofortServer(string sPrefix)
        {
            msPrefix = sPrefix;
            moListener.Prefixes.Add(sPrefix);
            moListener.Start();
            new Thread(mLoop) { IsBackground = true }.Start();
        }

        /// <summary>Marks the transaction as paid with cAmount.</summary>
        public void gSetPaid(string sTransaction, decimal cAmount) { lock (mcolPaid) mcolPaid[sTransaction] = cAmount; }

        private void mLoop()
        {
            while (moListener.IsListening)
            {
                HttpListenerContext o;
                try { o = moListener.GetContext(); } catch (Exception) { return; }
                try { mServe(o); } catch (Exception ex) { mAnswer(o, 500, mError("9999", ex.Message)); }
            }
        }

        private static string mError(string sCode, string sMessage) => "<?xml version=\"1.0\" encoding=\"UTF-8\"?><errors><error><code>" + sCode + "</code><message>" + msEscape(sMessage) + "</message></error></errors>";

        private static string msEscape(string s) => System.Security.SecurityElement.Escape(s);

        private void mServe(HttpListenerContext o)
        {
            string sBody;
            using (var oReader = new StreamReader(o.Request.InputStream, Encoding.UTF8)) sBody = oReader.ReadToEnd();
            // Only the presence of a Basic header is checked, so any customer ID and API key get
            // through, whereas SOFORT checks them.
            if (!(o.Request.Headers["Authorization"] ?? "").StartsWith("Basic ")) { mAnswer(o, 401, mError("1000", "Unauthorized")); return; }
            string sTransaction = Regex.Match(sBody, "<transaction>([^<]*)</transaction>").Groups[1].Value;
            if (sBody.Contains("<multipay"))
            {
                sTransaction = "00000-" + Interlocked.Increment(ref mlNext).ToString("D6");
                // The payment_url points back at this listener, which has no page for it: opening
                // it gets 401 without a Basic header, or 400 with one, never a payment page.
                mAnswer(o, 200, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><new_transaction><transaction>" + sTransaction + "</transaction><payment_url>" + msPrefix + "pay/" + sTransaction + "</payment_url></new_transaction>");
            }
            else if (sBody.Contains("<transaction_request"))
            {
                decimal cPaid;
                lock (mcolPaid) mcolPaid.TryGetValue(sTransaction, out cPaid);
                mAnswer(o, 200, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><transactions><transaction_details><transaction>" + msEscape(sTransaction) + "</transaction><status>"
                    + (cPaid > 0 ? "untraceable" : "pending") + "</status><amount>" + cPaid.ToString("0.00", CultureInfo.InvariantCulture) + "</amount></transaction_details></transactions>");
            }
            else mAnswer(o, 400, mError("7000", "Unknown request"));
        }

        private static void mAnswer(HttpListenerContext o, int lStatus, string sXml)
        {
            byte[] aby = Encoding.UTF8.GetBytes(sXml);
            o.Response.StatusCode = lStatus;
            o.Response.ContentType = "application/xml";
            o.Response.OutputStream.Write(aby, 0, aby.Length);
            o.Response.Close();
        }

        public void Dispose() => moListener.Close();
    }
}
