// Stand-in for IIS (not to be had here; Debian's xsp4 does not start under Mono 6.8): an HttpListener loop that hands
// each request to ASP.NET's HttpRuntime inside an application domain made for the web root.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using System.Web.Hosting;

namespace dorrador.Stubs.WebHost
{
    /// <summary>
    /// Serves a web root by looping on an HttpListener: each request is copied into a serializable
    /// ListenerRequest, passed to a Host that ApplicationHost created in the web application's
    /// domain, and run there by HttpRuntime through a WorkerRequest, whose status, headers and body
    /// come back through a ResponseSink living in the listener's domain.
    /// </summary>
    public class Program
    {
        /// <summary>WebHost.exe [root] [url prefix]; defaults: the folder above bin/, http://127.0.0.1:8080/</summary>
        public static void Main(string[] args)
        {
            string sRoot = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            string sPrefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8080/";
            var oHost = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", sRoot);
            var oListener = new HttpListener();
            oListener.Prefixes.Add(sPrefix);
            oListener.Start();
            Console.WriteLine("Serving " + sRoot + " on " + sPrefix);
            while (true)
            {
                HttpListenerContext oContext = oListener.GetContext();
                try { oHost.ProcessRequest(new ListenerRequest(oContext)); }
                catch (Exception ex) { Console.Error.WriteLine(ex); oContext.Response.StatusCode = 500; oContext.Response.Close(); }
            }
        }
    }

    /// <summary>Lives in the web application's domain and runs each request there.</summary>
    public class Host : MarshalByRefObject
    {
        public override object InitializeLifetimeService() { return null; }

        public void ProcessRequest(ListenerRequest oRequest)
        {
            AppDomain.CurrentDomain.FirstChanceException += (o, e) => Console.Error.WriteLine("FCE: " + e.Exception.GetType() + ": " + e.Exception.Message);
            var oWorker = new WorkerRequest(oRequest);
            HttpRuntime.ProcessRequest(oWorker);
            oWorker.mDone.WaitOne(TimeSpan.FromMinutes(5));
        }
    }

    /// <summary>The request as read by the listener, handed across the domain boundary.</summary>
    [Serializable]
    public class ListenerRequest
    {
        public string sVerb, sPath, sQuery, sProtocol, sRemote, sLocal;
        public int lLocalPort, lRemotePort;
        public byte[] aBody;
        public List<KeyValuePair<string, string>> colHeaders = new List<KeyValuePair<string, string>>();
        [NonSerialized] public HttpListenerContext oContext;
        public ResponseSink oSink;

        public ListenerRequest(HttpListenerContext oCtx)
        {
            HttpListenerRequest oReq = oCtx.Request;
            sVerb = oReq.HttpMethod;
            sPath = oReq.Url.AbsolutePath;
            // A path ending in a slash always gets login.aspx, a single fixed default document,
            // where IIS tries a configurable list of them.
            if (sPath.EndsWith("/")) sPath += "login.aspx"; // the default document
            sQuery = oReq.Url.Query.TrimStart('?');
            sProtocol = "HTTP/" + oReq.ProtocolVersion;
            sRemote = oReq.RemoteEndPoint.Address.ToString(); lRemotePort = oReq.RemoteEndPoint.Port;
            sLocal = oReq.LocalEndPoint.Address.ToString(); lLocalPort = oReq.LocalEndPoint.Port;
            foreach (string sKey in oReq.Headers.AllKeys)
                colHeaders.Add(new KeyValuePair<string, string>(sKey, oReq.Headers[sKey]));
            using (var oMem = new MemoryStream()) { oReq.InputStream.CopyTo(oMem); aBody = oMem.ToArray(); }
            oSink = new ResponseSink(oCtx.Response);
        }
    }

    /// <summary>Writes the response back through the listener (called from the web application's domain).</summary>
    public class ResponseSink : MarshalByRefObject
    {
        private readonly HttpListenerResponse mResponse;
        private readonly MemoryStream mBody = new MemoryStream();
        public ResponseSink(HttpListenerResponse oResponse) { mResponse = oResponse; }
        public override object InitializeLifetimeService() { return null; }
        public void Status(int lCode, string sDesc) { mResponse.StatusCode = lCode; mResponse.StatusDescription = sDesc; }
        public void Header(string sName, string sValue)
        {
            if (string.Equals(sName, "Content-Length", StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(sName, "Content-Type", StringComparison.OrdinalIgnoreCase)) mResponse.ContentType = sValue;
            else mResponse.AddHeader(sName, sValue);
        }
        public void Write(byte[] aData) { mBody.Write(aData, 0, aData.Length); }
        public void End()
        {
            mResponse.ContentLength64 = mBody.Length;
            mBody.Position = 0;
            mBody.CopyTo(mResponse.OutputStream);
            mResponse.Close();
        }
    }

    public class WorkerRequest : SimpleWorkerRequest
    {
        private readonly ListenerRequest mReq;
        public readonly System.Threading.ManualResetEvent mDone = new System.Threading.ManualResetEvent(false);
        private bool mbEnded;

        public WorkerRequest(ListenerRequest oReq) : base(oReq.sPath.TrimStart('/'), oReq.sQuery, null) { mReq = oReq; }

        public override string GetUriPath() { return mReq.sPath; }
        public override string GetFilePath() { return mReq.sPath; }
        public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, mReq.sPath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar)); }
        public override string GetHttpVerbName() { return mReq.sVerb; }
        public override string GetHttpVersion() { return mReq.sProtocol; }
        public override string GetRemoteAddress() { return mReq.sRemote; }
        public override int GetRemotePort() { return mReq.lRemotePort; }
        public override string GetLocalAddress() { return mReq.sLocal; }
        public override int GetLocalPort() { return mReq.lLocalPort; }
        public override string GetServerName() { return (GetKnownRequestHeader(HeaderHost) ?? mReq.sLocal).Split(':')[0]; }
        public override byte[] GetPreloadedEntityBody() { return mReq.aBody; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int GetTotalEntityBodyLength() { return mReq.aBody.Length; }
        public override int GetPreloadedEntityBodyLength() { return mReq.aBody.Length; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override string GetKnownRequestHeader(int index)
        {
            string sName = GetKnownRequestHeaderName(index);
            foreach (var oPair in mReq.colHeaders)
                if (string.Equals(oPair.Key, sName, StringComparison.OrdinalIgnoreCase)) return oPair.Value;
            return null;
        }

        public override string GetUnknownRequestHeader(string name)
        {
            foreach (var oPair in mReq.colHeaders)
                if (string.Equals(oPair.Key, name, StringComparison.OrdinalIgnoreCase)) return oPair.Value;
            return null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            var colResult = new List<string[]>();
            foreach (var oPair in mReq.colHeaders)
                if (GetKnownRequestHeaderIndex(oPair.Key) < 0) colResult.Add(new[] { oPair.Key, oPair.Value });
            return colResult.ToArray();
        }

        public override void SendStatus(int statusCode, string statusDescription) { mReq.oSink.Status(statusCode, statusDescription); }
        public override void SendKnownResponseHeader(int index, string value) { mReq.oSink.Header(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value) { mReq.oSink.Header(name, value); }

        public override void SendResponseFromMemory(byte[] data, int length)
        {
            var aPart = new byte[length];
            Array.Copy(data, aPart, length);
            mReq.oSink.Write(aPart);
        }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var oFile = File.OpenRead(filename))
            {
                if (length < 0) length = oFile.Length - offset;
                var aPart = new byte[length];
                oFile.Position = offset;
                oFile.Read(aPart, 0, (int)length);
                mReq.oSink.Write(aPart);
            }
        }

        /// <summary>
        /// Flushing sends nothing here, unlike IIS: the body stays in ResponseSink until
        /// EndOfRequest, and the runtime's own Content-Length header is dropped in favour of the
        /// buffered length.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }

        public override void EndOfRequest()
        {
            if (mbEnded) return;
            mbEnded = true;
            mReq.oSink.End();
            mDone.Set();
        }
    }
}
