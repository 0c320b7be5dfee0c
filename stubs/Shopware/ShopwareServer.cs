// Stands in for the Shopware 6 Admin API (OAuth token, orders, products) on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace dorrador.Stubs.Shopware
{
    /// <summary>
    /// Serves {prefix}oauth/token, GET product, POST search/order, GET order/{id}, POST product, POST search/product
    /// (productNumber), PATCH product/{id}. Orders and products are JSON texts kept in memory; every request
    /// after the token is kept in Requests as "VERB path body".
    /// </summary>
    public sealed class ShopwareServer : IDisposable
    {
        public readonly Dictionary<string, string> Orders = new Dictionary<string, string>();
        public readonly Dictionary<string, string> Products = new Dictionary<string, string>();
        public readonly List<string> Requests = new List<string>();
        private readonly HttpListener moListener = new HttpListener();
        private const string msToken = "stand-in-token";

        public ShopwareServer(string sPrefix)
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
                try { mServe(o); } catch (Exception ex) { mAnswer(o, 500, mError(500, ex.Message)); }
            }
        }

        private static string mError(int lStatus, string sTitle) => "{\"errors\":[{\"status\":\"" + lStatus + "\",\"title\":\"" + sTitle.Replace("\"", "'") + "\",\"detail\":\"\"}]}";

        private static string mData(IEnumerable<string> a) => "{\"data\":[" + string.Join(",", a) + "],\"total\":" + a.Count() + "}";

        private void mServe(HttpListenerContext o)
        {
            string sPath = Regex.Replace(o.Request.Url.AbsolutePath, "^/api/|/$", ""), sVerb = o.Request.HttpMethod, sBody;
            using (var r = new StreamReader(o.Request.InputStream, Encoding.UTF8)) sBody = r.ReadToEnd();
            if (sPath == "oauth/token" && sVerb == "POST")
            {
                // Any POST here gets the same fixed token, whatever credentials or grant it
                // carries. The token never expires, despite expires_in.
                mAnswer(o, 200, "{\"token_type\":\"Bearer\",\"expires_in\":600,\"access_token\":\"" + msToken + "\",\"refresh_token\":\"rt\"}");
                return;
            }
            if (o.Request.Headers["Authorization"] != "Bearer " + msToken) { mAnswer(o, 401, mError(401, "Unauthorized")); return; }
            lock (Requests)
            {
                Requests.Add(sVerb + " " + sPath + " " + sBody);
                Match m = Regex.Match(sPath, "^(product|order)/([0-9a-zA-Z-]+)$");
                // GET product and search/order ignore any paging or filter criteria: they return
                // all stored products, or every stored order reduced to its id.
                if (sPath == "product" && sVerb == "GET") mAnswer(o, 200, mData(Products.Values));
                else if (sPath == "search/order" && sVerb == "POST") mAnswer(o, 200, mData(Orders.Keys.Select(s => "{\"id\":\"" + s + "\"}")));
                else if (sPath == "search/product" && sVerb == "POST")
                {
                    string sNumber = Regex.Match(sBody, "\"field\":\"productNumber\"[^}]*\"value\":\"([^\"]*)\"").Groups[1].Value;
                    mAnswer(o, 200, mData(Products.Values.Where(s => s.Contains("\"productNumber\":\"" + sNumber + "\""))));
                }
                else if (sPath == "product" && sVerb == "POST")
                {
                    // A body without an "id" is stored under the empty key, where Shopware would
                    // generate an id; the PATCH branch below answers 204 without changing the
                    // stored text.
                    Products[Regex.Match(sBody, "\"id\":\"([^\"]+)\"").Groups[1].Value] = sBody;
                    mAnswer(o, 204, "");
                }
                else if (m.Success && m.Groups[1].Value == "order" && sVerb == "GET")
                {
                    if (Orders.TryGetValue(m.Groups[2].Value, out string sOrder)) mAnswer(o, 200, "{\"data\":" + sOrder + "}");
                    else mAnswer(o, 404, mError(404, "Order not found"));
                }
                else if (m.Success && m.Groups[1].Value == "product" && sVerb == "PATCH")
                    mAnswer(o, Products.ContainsKey(m.Groups[2].Value) ? 204 : 404, Products.ContainsKey(m.Groups[2].Value) ? "" : mError(404, "Product not found"));
                else mAnswer(o, 404, mError(404, "Not found"));
            }
        }

        private static void mAnswer(HttpListenerContext o, int lStatus, string sJson)
        {
            byte[] aby = Encoding.UTF8.GetBytes(sJson);
            o.Response.StatusCode = lStatus;
            o.Response.ContentType = "application/json";
            o.Response.ContentLength64 = aby.Length;
            o.Response.OutputStream.Write(aby, 0, aby.Length);
            o.Response.Close();
        }

        public void Dispose() => moListener.Close();
    }
}
