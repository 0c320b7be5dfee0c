using System.Net;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
   /// <summary>
   /// ////////////////////////////////////////////////  W A R N U N G  /////////////////////////////////////////////////////////
   /// die Verbindung zum Exchange Online Server ist nicht Secure, 
   /// es kann möglich sein, dass jemand die Verbindung hackt, und die gespeicherten Daten entwendet.
   /// Die Klasse CertificataCallback verhindert die Validation von Zertifikaten sollte daher nicht verwendet werden.
   /// Beim Entwickeln kann die Klasse verwendet werden.
   /// </summary>
   public sealed class CertificateCallback
    {
        private CertificateCallback() { }
        static CertificateCallback()
        {
            ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;
        }

        /// <summary>
        /// The mere act of accessing the class object's <b>static</b> constructor
        /// (which is implicit, no matter what lazy way you do it) will cause it to execute.
        /// Thus, within the <b>static</b> constructor, the callback delegate is automatically
        /// initialized at the proper time.
        /// </summary>
        public static void Initialize()
        {
            /* nothing required */
        }

        private static bool CertificateValidationCallBack(
         object sender,
         System.Security.Cryptography.X509Certificates.X509Certificate certificate,
         System.Security.Cryptography.X509Certificates.X509Chain chain,
         System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            // If the certificate is a valid, signed certificate, return true.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }
            if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus status in chain.ChainStatus)
                    {
                        if ((certificate.Subject == certificate.Issuer) &&
                           (status.Status == System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot))
                        {
                            // Self-signed certificates with an untrusted root are valid. 
                            continue;
                        }
                        else
                        {
                            if (status.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the certificate is invalid,
                                // so the method returns false.
                                return false;
                            }
                        }
                    }
                    // When processing reaches this line, the only errors in the certificate chain are 
                    // untrusted root errors for self-signed certificates. These certificates are valid
                    // for default Exchange server installations, so return true.
                    return true;
                }
                else
                {
                    // In all other cases, return false.
                    return false;
                }
            }
            return false;
        }
    }
}
