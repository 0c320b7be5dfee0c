// Stand-in for Rebex.Net.Smtp and Rebex logging (Rebex mail library): sends through MailKit's SmtpClient.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MailKit.Net.Smtp;
using MailKit.Security;
using Rebex.Mail;
using Rebex.Security.Certificates;

namespace Rebex
{
    public enum LogLevel { Info }

    /// <summary>Protokolliert die SMTP-Kommunikation in eine Datei.</summary>
    public class FileLogWriter
    {
        /// <summary>
        /// lLevel is ignored: MailKit's ProtocolLogger writes the whole SMTP exchange to the file,
        /// whereas Rebex writes only entries of the chosen level.
        /// </summary>
        public FileLogWriter(string sPath, LogLevel lLevel) { Path = sPath; }
        internal string Path { get; }
    }
}

namespace Rebex.Net
{
    public enum SslMode { None, Implicit, Explicit }
    public enum SmtpAuthentication { XOAuth2 }
    public enum TlsCertificateAcceptance { Accept, Expired, Revoked, UnknownAuthority, Other, Bad }

    public class SmtpResponse
    {
        internal SmtpResponse(string sDescription) { Description = sDescription; }
        public string Description { get; }
    }

    public class SmtpRejectedRecipient
    {
        internal SmtpRejectedRecipient(string sAddress, SmtpResponse oResponse) { Address = sAddress; Response = oResponse; }
        public string Address { get; }
        public SmtpResponse Response { get; }
    }

    public class SmtpException : Exception
    {
        private readonly SmtpRejectedRecipient[] maoRejected;
        public SmtpException(string sMessage, Exception oInner, params SmtpRejectedRecipient[] aoRejected) : base(sMessage, oInner) { maoRejected = aoRejected; }
        public SmtpRejectedRecipient[] GetRejectedRecipients() => maoRejected;
    }

    public class SslCertificateValidationEventArgs : EventArgs
    {
        internal SslCertificateValidationEventArgs(string sServerName, CertificateChain oChain) { ServerName = sServerName; CertificateChain = oChain; }
        public string ServerName { get; }
        public CertificateChain CertificateChain { get; }
        internal bool Accepted { get; private set; }
        internal TlsCertificateAcceptance Rejection { get; private set; }
        public void Accept() => Accepted = true;
        public void Reject(TlsCertificateAcceptance lReason) { Accepted = false; Rejection = lReason; }
    }

    public class SmtpSettings
    {
        public bool SslAcceptAllCertificates { get; set; }
    }

    public class Smtp : IDisposable
    {
        private SmtpClient moClient;
        private string msServer;

        public int Timeout { get; set; } = 60000;
        public FileLogWriter LogWriter { get; set; }
        public SmtpSettings Settings { get; } = new SmtpSettings();
        public event EventHandler<SslCertificateValidationEventArgs> ValidatingCertificate;
        public bool IsConnected => moClient != null && moClient.IsConnected;
        public bool IsAuthenticated => moClient != null && moClient.IsAuthenticated;

        public void Connect(string sServer, int lPort, SslMode lMode)
        {
            msServer = sServer;
            moClient = LogWriter == null ? new SmtpClient() : new SmtpClient(new MailKit.ProtocolLogger(LogWriter.Path));
            moClient.Timeout = Timeout;
            moClient.ServerCertificateValidationCallback = (s, oCert, oChain, lErrors) =>
            {
                if (Settings.SslAcceptAllCertificates) return true;
                if (ValidatingCertificate == null) return lErrors == System.Net.Security.SslPolicyErrors.None;
                var oRebexChain = new CertificateChain();
                foreach (var e in oChain.ChainElements) oRebexChain.Add(new Certificate(e.Certificate));
                if (oRebexChain.Count == 0) oRebexChain.Add(new Certificate(new System.Security.Cryptography.X509Certificates.X509Certificate2(oCert)));
                var oArgs = new SslCertificateValidationEventArgs(msServer, oRebexChain);
                ValidatingCertificate(this, oArgs);
                return oArgs.Accepted;
            };
            moClient.Connect(sServer, lPort, lMode == SslMode.Implicit ? SecureSocketOptions.SslOnConnect : lMode == SslMode.Explicit ? SecureSocketOptions.StartTls : SecureSocketOptions.None);
        }

        public void Login(string sUser, string sPassword) => moClient.Authenticate(sUser, sPassword);

        /// <summary>XOAUTH2 mit der Base64-Anmeldezeile "user=..\x01auth=Bearer ..\x01\x01".</summary>
        public void Login(string sToken, SmtpAuthentication lMethod)
        {
            string[] asParts = Encoding.ASCII.GetString(Convert.FromBase64String(sToken)).Split('\x1');
            string sUser = asParts.First(s => s.StartsWith("user=")).Substring(5);
            string sBearer = asParts.First(s => s.StartsWith("auth=Bearer ")).Substring(12);
            moClient.Authenticate(new SaslMechanismOAuth2(sUser, sBearer));
        }

        public void Send(MailMessage oMessage)
        {
            // MailKit throws at the first recipient the server refuses, so the SmtpException
            // carries at most one rejected recipient. Only SMTP command errors are wrapped;
            // MailKit's protocol, connection and I/O errors pass through with their own types.
            try { moClient.Send(oMessage.ToMimeMessage()); }
            catch (SmtpCommandException ex) when (ex.ErrorCode == SmtpErrorCode.RecipientNotAccepted)
            {
                throw new SmtpException(ex.Message, ex, new SmtpRejectedRecipient(ex.Mailbox?.Address, new SmtpResponse(ex.Message)));
            }
            catch (SmtpCommandException ex) { throw new SmtpException(ex.Message, ex); }
        }

        public Task SendAsync(MailMessage oMessage, object oUserState) => Task.Run(() => Send(oMessage));

        public void Disconnect() => moClient.Disconnect(true);

        public void Dispose() => moClient?.Dispose();
    }
}
