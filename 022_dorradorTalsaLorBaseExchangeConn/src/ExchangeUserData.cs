/*
 * Holds the settings for connecting one account to Exchange Web Services: the service version, the
 * email address and login, the password as a plain or secure string, the endpoint URL, tenant and
 * client identifiers, and a ClientInfo object. Only the login name has logic; every other member
 * is a plain property.
 */
using Microsoft.Exchange.WebServices.Data;
using dorrador.Sys.Data;
using System;
using System.Security;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
    public class ExchangeUserData
    {
        /// <summary>
        /// Only the version is set here; all other properties keep their defaults until assigned.
        /// </summary>
        public ExchangeUserData(ExchangeVersion oEWSVersion)
        {
            this.oEWSVersion = oEWSVersion;
        }

        public ExchangeVersion oEWSVersion { get; set; }

        public int lExchangeConnectionID { get; set; }

        public string sEmailAddress { get; set; }

        private string _sLoginname = "";
        public string sLoginname
        {
            // When bIsNullOrEmpty is true for the stored name, the getter returns sEmailAddress
            // instead.
            get { return (_sLoginname.bIsNullOrEmpty() ? sEmailAddress : _sLoginname); }
            set { _sLoginname = value; }
        }

        public string sPassword { get; set; }

        public SecureString oPassword { get; set; }

        public Uri oExchangeURL { get; set; }

        public bool bLogInfo { get; set; }

        public string sTenantName { get; set; }  // Mandant
        public string sClientId { get; set; }    // Client-ID
        public string sClientSecret { get; set; }// Client-Secret

        public ClientInfo oClientInfo { get; set; }
    }
}
