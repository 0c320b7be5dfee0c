/*
 * Holds an Amazon OAuth code and merchant ID as two settable strings, with no logic.
 */
using dorrador.TalsaLor.Sales.Amazon.Properties;
using System.Web;

namespace dorrador.TalsaLor.Sales.Amazon.Types
{
    public class AmazonAuthentication
    {
        #region Properties
        public string AmazonOAuthCode { get; set; }

        public string AmazonMerchantID { get; set; }
        #endregion
    }
}
