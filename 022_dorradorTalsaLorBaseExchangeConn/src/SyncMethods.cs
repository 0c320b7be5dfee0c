using Microsoft.Exchange.WebServices.Data;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
    /// <summary>
    /// Derived classes provide the three sync steps; gSync fixes the order in which they run.
    /// </summary>
    public abstract class SyncMethods
    {
        // verwendeter Ordner
        protected FolderId moFolder;
        protected ClientInfo moClientInfo;

        // genutzte EWS-Version
        protected ExchangeVersion moEWSVersion;

        // Service-Objekt
        protected ExchangeService moExchangeService;

        // Ausführung protokollieren
        protected bool mbLogInfo = false;

        // Behandlung nicht synchronisierter Termine, bei 4 wird nichts unternommen, ansonsten wird der Termin gelöscht oder als abgeschlossen markiert
        internal int mlSetInaktivOption;
        // Exchange-WellKnownFolderName der zu synchronisierenden Elemente
        protected WellKnownFolderName mlFolder;

        // die ExchangeConnectionID
        protected int mlConnectionID;
        protected string msOwner;

        // abstract methods
        public abstract void gSyncLocalItems();

        public abstract void gSyncRemoteItems();

        public abstract void gDeleteLocalPendingItems();

        // public properties
        /// <summary>
        /// der synchronisierte Ordner
        /// </summary>
        public FolderId oFolder
        {
            get { return moFolder; }
        }

        /// <summary>
        ///	gibt an, ob die Syncvorgänge protokoliert werden sollen
        /// </summary>
        public bool LogInfo
        {
            get { return mbLogInfo; }
        }

        public SyncMethods() : base() { }

        /// <summary>
        /// 1 syncs local items and then deletes pending local items, 2 syncs remote items, 3 does
        /// remote first and then local; any other value does nothing.
        /// </summary>
        public void gSync(int lSyncDirection)
        {
            if (lSyncDirection == 2 || lSyncDirection == 3) gSyncRemoteItems();
            if (lSyncDirection == 1 || lSyncDirection == 3)
            {
                gSyncLocalItems();
                gDeleteLocalPendingItems();
            }
        }

        /// <summary>
        /// gibt den zu nutzendenden Ordner zurück
        /// </summary>
        /// <param name="oClientInfo">mit den Einstellungen für Selektion, Sendeintervall etc.</param>
        /// <param name="sFolderID">die ConnectionFolderID aud tblEXchangeConnections</param>
        /// <returns></returns>
        protected FolderId goGetConnectionFolder(ClientInfo oClientInfo, string sFolderID)
        {
            FolderId oFolder = null;

            // kommt nur bei Schedules zum Tragen, die nach hinzufügen einer Connection nicht neu erzeugt wurden
            if (sFolderID.Length > 0) try { oFolder = new FolderId(sFolderID); } catch { oFolder = null; }
            // wenn kein Ordner von aktueller Consultation, dann vorhandenen Kalender nehmen
            if (oFolder is null) try { oFolder = new FolderId(mlFolder); } catch { oFolder = null; }

            return oFolder;
        }
    }

    public sealed class Service
    {
        private Service() { }

        static Service()
        {
            // Runs once before the first use of Service, so certificate handling is in place
            // before any connection is made.
            CertificateCallback.Initialize();
        }

        // Diese Methode wird ausgeführt, um die vom Dienst angegebene Autodiscover-URL zu überprüfen.
        private static bool bRedirectionUrlValidationCallback(string sRedirectionUrl)
        {
            bool bResult = false;
            Uri oURL = new Uri(sRedirectionUrl);

            // Only https redirections are followed during autodiscover; any other scheme is
            // rejected.
            if (oURL.Scheme == "https") bResult = true;

            return bResult;
        }

        public static ExchangeService oConnectToService(ExchangeUserData oUserData)
        {
            return oConnectToService(oUserData, null);
        }

        private static string getTokenForApplication(ExchangeUserData oUserData)
        {
            // A token is requested only when tenant, client id and secret are all set; otherwise
            // null makes the caller fall back to user name and password.
            if (string.IsNullOrEmpty(oUserData.sTenantName) || string.IsNullOrEmpty(oUserData.sClientId) || string.IsNullOrEmpty(oUserData.sClientSecret)) return null;

            // we need an ExchangeURL, because the https endpoint under Office365 differs from the autodiscover endpoint
            if (oUserData.oExchangeURL == null && oUserData.oClientInfo is object)
            {
                string ExchangeURL2 = ExchangeMethods.gsGetExchangeURL(oUserData.oClientInfo, oUserData.sEmailAddress);
                if (string.IsNullOrEmpty(ExchangeURL2)) ExchangeURL2 = ExchangeMethods.gsGetExchangeURL(oUserData.oClientInfo);
                // Checks Length rather than null, so a null result from both lookups would throw
                // here; an empty result leaves oExchangeURL null and autodiscover runs later.
                if (ExchangeURL2.Length > 0) oUserData.oExchangeURL = new Uri(ExchangeURL2);
            }

            string sScope = null;
            if (oUserData.oExchangeURL != null && oUserData.oExchangeURL.IsAbsoluteUri)
            {
                sScope = "https://" + oUserData.oExchangeURL.Host + "/.default";
            }
            else
            {
                sScope = "https://outlook.office365.com/.default";
            }

            // Exchange (>2010): https://outlook.office365.com/.default
            // Exchange (OnPrem) https://myExchange.domain.org/.default
            // https://docs.microsoft.com/en-us/exchange/client-developer/exchange-web-services/how-to-authenticate-an-ews-application-by-using-oauth#step-5-request-a-token

            var sAuthority = string.Format(CultureInfo.InvariantCulture, "https://login.microsoftonline.com/{0}", oUserData.sTenantName);

            // initialize the ClientApplication
            var oClientApplication = Microsoft.Identity.Client.ConfidentialClientApplicationBuilder.Create(oUserData.sClientId)
                    .WithClientSecret(oUserData.sClientSecret)
                    .WithAuthority(new Uri(sAuthority))
                    .Build();

            // set the scope
            string[] scopes = new string[] { sScope };

            // retrieve the token
            // handle user_realm_discovery.srf errors through adding https://login.microsoftonline.com
            try
            {
                var oResult = oClientApplication.AcquireTokenForClient(scopes).ExecuteAsync().GetAwaiter().GetResult();
                return oResult.AccessToken;
            }
            catch (Exception ex)
            {
                // A failed token request is counted as a connection error and returns null, so the
                // connection still proceeds with user name and password instead of aborting.
                if (oUserData.oClientInfo is object)
                {
                    ExchangeMethods.mIncreaseErrorCount(oUserData.oClientInfo, oUserData.lExchangeConnectionID);

                    if (oUserData.bLogInfo)
                    {
                        oUserData.oClientInfo.LogSysEvent(ex.ToString());
                    }
                }
            }

            return null;
        }

        public static ExchangeService oConnectToService(ExchangeUserData oUserData, ITraceListener oListener)
        {
            System.Net.ServicePointManager.Expect100Continue = true;
            // Forces TLS 1.2 process-wide for every ServicePointManager connection, not only this
            // service.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var oService = new ExchangeService(oUserData.oEWSVersion);

            if (oListener is object)
            {
                oService.TraceListener = oListener;
                // Casting long.MaxValue sets every trace flag bit, so all trace categories are
                // written to the listener.
                oService.TraceFlags = (TraceFlags)long.MaxValue;
                oService.TraceEnabled = true;
            }

            // try getting a new token and use it to authenticate
            string sToken = getTokenForApplication(oUserData);
            if (string.IsNullOrEmpty(sToken))
            {
                oService.Credentials = new NetworkCredential(oUserData.sLoginname, oUserData.oPassword);
            }
            else
            {
                oService.Credentials = new OAuthCredentials(sToken);

                // impersonation of the target user is necessary to get any access
                // https://docs.microsoft.com/en-us/exchange/client-developer/exchange-web-services/how-to-authenticate-an-ews-application-by-using-oauth#step-8-request-the-email-address-of-a-token-owner
                oService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, oUserData.sEmailAddress);
            }

            // A known URL skips autodiscover; the discovered URL is stored back in oUserData so
            // later connections reuse it.
            if (oUserData.oExchangeURL is null)
            {
                // AutodiscoverUrl take 2-30 seconds for a server roundtrip, choose which way works faster
                oService.AutodiscoverUrl(oUserData.sEmailAddress, bRedirectionUrlValidationCallback);
                oUserData.oExchangeURL = oService.Url;
            }
            else oService.Url = oUserData.oExchangeURL;

            return oService;
        }

        /// <summary>
        /// Returns an empty string on any failure, including token, credential or autodiscover
        /// errors. Unlike oConnectToService, no impersonation is set and oUserData.oExchangeURL is
        /// not updated.
        /// </summary>
        public static string gsGetAutodiscoverUrl(ExchangeUserData oUserData)
        {
            try
            {
                var oService = new ExchangeService(oUserData.oEWSVersion);

                // try getting a new token and use it to authenticate
                string sToken = getTokenForApplication(oUserData);
                if (string.IsNullOrEmpty(sToken))
                {
                    oService.Credentials = new NetworkCredential(oUserData.sLoginname, oUserData.oPassword);
                }
                else
                {
                    oService.Credentials = new OAuthCredentials(sToken);
                }

                oService.AutodiscoverUrl(oUserData.sEmailAddress, bRedirectionUrlValidationCallback);

                return oService.Url.OriginalString;
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    public sealed class TaskDelete : ISysEvents2
    {
        public void OnInfo(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref string sMsg)
        {
            // nichts zu tun
        }

        public void OnBefore(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bCancel, ref string sMsg)
        {
            // nichts zu tun
        }

        /// <summary>
        /// Runs after a task is deleted locally; the task is only marked, so the deletion is sent
        /// to the server by a later sync.
        /// </summary>
        public void OnAfter(ClientInfo oClientInfo, string sPublisher, string sEventName, string sParams, object oParam, ref bool bError, ref string sMsg)
        {
            // nach dem Löschen
            // synchronisierung mit Exchange
            if (ExchangeMethods.gbHasTaskConnections(oClientInfo))
            {
                DynamicObject oTask = (DynamicObject)oParam;
                int lItemID = oTask.get_lProp("TaskID", 0);
                // A TaskID of 0, including a missing property, means there is nothing to mark.
                if (lItemID != 0) TaskMethods.gbMarkForDeleting(oClientInfo, lItemID);
            }
        }
    }
}
