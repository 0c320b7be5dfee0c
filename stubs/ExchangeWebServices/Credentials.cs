// Stand-in for EWS credentials, impersonation and tracing: the local store records who signs in.
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ExchangeCredentials
    {
        internal string msUser;
        /// <summary>
        /// Keeps only the user name, which picks the local mailbox; EWS sends the whole credential
        /// to the server.
        /// </summary>
        public static implicit operator ExchangeCredentials(NetworkCredential o) => new ExchangeCredentials { msUser = o?.UserName ?? "" };
    }

    public sealed class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string sToken) { msUser = ""; Token = sToken; }
        public string Token { get; }
    }

    public sealed class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType nIdType, string sId) { IdType = nIdType; Id = sId; }
        public ConnectingIdType IdType { get; }
        public string Id { get; }
    }

    public interface ITraceListener
    {
        void Trace(string sTraceType, string sTraceMessage);
    }

    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string sRedirectionUrl);
}
