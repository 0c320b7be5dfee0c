// Stands in for DATEV online (OAuth token endpoint and the accounting dxso-jobs API) on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace dorrador.Stubs.Datev
{
    /// <summary>
    /// Serves POST {prefix}token, POST clients/{id}/dxso-jobs, POST …/{job}/files, PUT …/{job}, DELETE …/{job},
    /// GET …/{job}/protocol-entries. Keeps jobs and their uploaded files (name, bytes) in memory.
    /// </summary>
    public sealed class DatevOnlineServer : IDisposable
    {
        public readonly Dictionary<string, List<KeyValuePair<string, int>>> Jobs = new Dictionary<string, List<KeyValuePair<string, int>>>();
        public readonly HashSet<string> ReadyJobs = new HashSet<string>();
        private readonly HttpListener moListener = new HttpListener();
        private const string msToken = "stand-in-token";

        public DatevOnlineServer(string sPrefix)
        {
            moListener.Prefixes.Add(sPrefix);
            moListener.Start();
            new Thread(mLoop) { IsBackground = true }.Start();
        }

        private void mLoop()
        {
            while (moListener.IsListening)
            {
                HttpListenerContext o;
                try { o = moListener.GetContext(); } catch (Exception) { return; }
                try { mServe(o); } catch (Exception ex) { mAnswer(o, 500, "{\"title\":\"error\",\"detail\":\"" + ex.Message.Replace("\"", "'") + "\"}"); }
            }
        }

        private void mServe(HttpListenerContext o)
        {
            string sPath = o.Request.Url.AbsolutePath, sVerb = o.Request.HttpMethod;
            byte[] abyBody;
            using (var ms = new MemoryStream()) { o.Request.InputStream.CopyTo(ms); abyBody = ms.ToArray(); }
            if (sPath.EndsWith("/token") && sVerb == "POST")
            {
                // Any form body containing refresh_token= gets the same fixed access token and a
                // new refresh token. A real OAuth 2.0 token endpoint also checks the refresh token
                // and the client before answering.
                bool bOk = Encoding.UTF8.GetString(abyBody).Contains("refresh_token=");
                mAnswer(o, bOk ? 200 : 400, bOk ? "{\"access_token\":\"" + msToken + "\",\"refresh_token\":\"rt-" + Guid.NewGuid().ToString("N") + "\"}" : "{\"title\":\"invalid_grant\"}");
                return;
            }
            if (o.Request.Headers["Authorization"] != "Bearer " + msToken) { mAnswer(o, 401, "{\"title\":\"unauthorized\",\"detail\":\"no token\"}"); return; }
            Match m = Regex.Match(sPath, @"/clients/(\d+-\d+)/dxso-jobs(?:/([^/]+))?(/files|/protocol-entries)?$");
            if (!m.Success) { mAnswer(o, 404, "{\"title\":\"not found\"}"); return; }
            string sJob = m.Groups[2].Value, sSub = m.Groups[3].Value;
            lock (Jobs)
            {
                if (sJob.Length == 0 && sVerb == "POST")
                {
                    sJob = Guid.NewGuid().ToString();
                    Jobs[sJob] = new List<KeyValuePair<string, int>>();
                    mAnswer(o, 201, "{\"id\":\"" + sJob + "\"}");
                }
                else if (!Jobs.ContainsKey(sJob) || ReadyJobs.Contains(sJob) && sSub != "/protocol-entries") mAnswer(o, 404, "{\"title\":\"job not found\"}");
                else if (sSub == "/files" && sVerb == "POST")
                {
                    string sName = Regex.Match(Encoding.UTF8.GetString(abyBody), "filename=\"?([^\";\\r\\n]+)").Groups[1].Value;
                    Jobs[sJob].Add(new KeyValuePair<string, int>(sName, abyBody.Length));
                    mAnswer(o, 201, "{}");
                }
                else if (sSub == "/protocol-entries") mAnswer(o, 200, "[" + string.Join(",", Jobs[sJob].ConvertAll(f => "{\"text\":\"imported\",\"type\":\"info\",\"filename\":\"" + f.Key + "\"}")) + "]");
                else if (sVerb == "PUT") { ReadyJobs.Add(sJob); mAnswer(o, 200, "{}"); }
                else if (sVerb == "DELETE") { Jobs.Remove(sJob); mAnswer(o, 204, ""); }
                else mAnswer(o, 405, "{\"title\":\"method not allowed\"}");
            }
        }

        private static void mAnswer(HttpListenerContext o, int lStatus, string sJson)
        {
            byte[] aby = Encoding.UTF8.GetBytes(sJson);
            o.Response.StatusCode = lStatus;
            o.Response.ContentType = "application/json";
            if (aby.Length > 0) o.Response.OutputStream.Write(aby, 0, aby.Length);
            o.Response.Close();
        }

        public void Dispose() => moListener.Close();
    }
}
