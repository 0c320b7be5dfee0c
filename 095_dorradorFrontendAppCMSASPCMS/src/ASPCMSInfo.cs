using dorrador.Sys.Data;

namespace dorrador.FrontendApp.CMS.ASPCMS
{
    /// <summary>Request context of a CMS page: client, SSL and the web roots / client id the cached links were made with.</summary>
    public class ASPCMSInfo
    {
        public ClientInfo oClientInfo { get; set; }
        public bool bSSL { get; set; }
        public string wfCacheClientID { get; set; }
        public string sWebPageRoot { get; set; }
        public string sWebPageRootSSL { get; set; }
        public string sWebPageRootSSLFinal { get; set; }
    }
}
