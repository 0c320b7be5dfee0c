using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using Microsoft.VisualBasic;
using System.Web;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace dorrador.Sys.Email
{
    /// <summary>
    /// Maps Rebex certificate validation onto an accept or reject decision for mail server TLS
    /// connections.
    /// </summary>
    public class ServerCertificateVerifier
    {

        public ServerCertificateVerifier()
        {
        }

        // Hook handler for the ValidatingCertificate event
        public static void ValidatingCertificate(object sender, Rebex.Net.SslCertificateValidationEventArgs e)
        {
            var verifier = new ServerCertificateVerifier();
            // A fresh verifier is created for each event. It holds no state, so nothing is shared
            // between connections.
            Rebex.Net.TlsCertificateAcceptance acceptance = verifier.Verify(e.ServerName, e.CertificateChain);
            if (acceptance == Rebex.Net.TlsCertificateAcceptance.Accept)
            {
                // certificate is acceptable
                e.Accept();
            }
            else
            {
                // certificate is not acceptable, close the connection by sending a fatal error
                e.Reject(acceptance);
            }
        }

        /// <summary>
        /// Checks the SSL certificate
        /// </summary>
        /// <param name="sCommonName">The common name of the server as we know it (e.g. "www.rebex.net")</param>
        /// <param name="oCertificateChain">The certificate chain</param>
        /// <returns>Validity of certificate</returns>
        public Rebex.Net.TlsCertificateAcceptance Verify(string sCommonName, Rebex.Security.Certificates.CertificateChain oCertificateChain)
        {
            // None means no validation check is skipped.
            var validationOptions = Rebex.Security.Certificates.ValidationOptions.None;

            Rebex.Security.Certificates.ValidationResult result = oCertificateChain.Validate(sCommonName, validationOptions);

            // The checks run in this order and the first set flag decides, so a certificate that
            // is both expired and revoked is reported as Expired. Any other failing status ends as
            // Bad.
            if (result.Valid)
                return Rebex.Net.TlsCertificateAcceptance.Accept;
            else if ((result.Status & Rebex.Security.Certificates.ValidationStatus.TimeNotValid) != 0)
                return Rebex.Net.TlsCertificateAcceptance.Expired;
            else if ((result.Status & Rebex.Security.Certificates.ValidationStatus.Revoked) != 0)
                return Rebex.Net.TlsCertificateAcceptance.Revoked;
            else if ((result.Status & (Rebex.Security.Certificates.ValidationStatus.RootNotTrusted | Rebex.Security.Certificates.ValidationStatus.IncompleteChain)) != 0)
                return Rebex.Net.TlsCertificateAcceptance.UnknownAuthority;
            else if ((result.Status & (Rebex.Security.Certificates.ValidationStatus.UnknownError | Rebex.Security.Certificates.ValidationStatus.Malformed)) != 0)
                return Rebex.Net.TlsCertificateAcceptance.Other;
            else
                return Rebex.Net.TlsCertificateAcceptance.Bad;
        }

        //Hook handler for the TLS provider that accepts certificates passing the platform's default validation.
        public static bool gbCustomCertValidation(object sender, X509Certificate cert, X509Chain chain,
                                             System.Net.Security.SslPolicyErrors errors)
        {
            // Any policy error, including a name mismatch, a chain error or a missing certificate,
            // rejects the certificate.
            return errors == System.Net.Security.SslPolicyErrors.None;
        }


    }

}
