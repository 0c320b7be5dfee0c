/*
 * Holds the connection to the shop API and one OAuth token, and turns calls into authenticated
 * RestSharp requests. GetRequest gets a token through the client_credentials grant when none is
 * held, then builds a request with JSON headers, a bearer header, an optional JSON body and any
 * extra parameters. Send renews the token through the password grant once expiresAt has passed,
 * rebuilds the request, and executes it. Request chains GetRequest and Send and can log both the
 * request and the response. Token state sits in instance fields that are shared by every call on
 * one instance.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.FrontendApp.ShopConnector;
using dorrador.FrontendApp.ShopConnectorShopware.V6.Struct;
using RestSharp;
using RestSharp.Serialization;
using RestSharp.Authenticators;
using dorrador.Sys.Tools;
using Newtonsoft.Json;

namespace dorrador.FrontendApp.ShopConnectorShopware.V6.Service
{
    public class RestService
    {
        /// <summary>
        /// Created once per instance against apiUrl. Every token request and every API request runs
        /// through it.
        /// </summary>
        IRestClient restClient;
        String apiUrl;
        String apiUsername;
        String apiPassword;
        String apiWebsiteTLS;
        /// <summary>
        /// Set only by setAccessData. Stays null until the first successful token response.
        /// </summary>
        String accessToken;
        String refreshToken;
        /// <summary>
        /// Local time after which Send renews the token. Until the first token arrives it holds
        /// DateTime.MinValue, which is already in the past.
        /// </summary>
        DateTime expiresAt;

        public RestService(ShopConnectorConfig config)
        {
            // Missing configuration keys become empty strings.
            apiPassword = config.oMember.get_sProp("APIPassword", "");
            apiUrl = config.oMember.get_sProp("APIURL", "");
            apiUsername = config.oMember.get_sProp("APIUserName", "");
            apiWebsiteTLS = config.oMember.get_sProp("APIWebsiteTLS", "");
            // ServicePointManager.SecurityProtocol is process-wide, so this choice affects every
            // HTTP connection in the process. Any value other than "1.2" or "1.3" leaves it
            // unchanged.
            if (apiWebsiteTLS == "1.3")
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls13;
            }
            else if (apiWebsiteTLS == "1.2")
            {
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            }           
            // UseSerializer plugs in JsonNetSerializer for JSON request bodies and for typed
            // Execute<T> results.
            restClient = new RestClient(apiUrl).UseSerializer(() => new JsonNetSerializer());
        }

        /// <summary>
        /// Takes the values directly and leaves the TLS setting unchanged.
        /// </summary>
        public RestService(String apiUrl, String apiUsername, String apiPassword)
        {
            this.apiPassword = apiPassword;
            this.apiUrl = apiUrl;
            this.apiUsername = apiUsername;


            restClient = new RestClient(this.apiUrl).UseSerializer(() => new JsonNetSerializer());
           
        }

        /// <summary>
        /// On a failed call or an empty body, the token fields keep their old values, so GetRequest
        /// goes on with whatever token it has.
        /// </summary>
        private void getAdminAccess()
        {
            ClientCredentialsOAuthBody body = new ClientCredentialsOAuthBody
            {
                ClientId = apiUsername,
                GrantType = "client_credentials",
                ClientSecret = apiPassword
            };

            RestRequest request = new RestRequest("/oauth/token", Method.POST, DataFormat.Json);

            request.AddJsonBody(body);

            IRestResponse<TokenBody> tokenResponse = restClient.Execute<TokenBody>(request);

            if (tokenResponse.IsSuccessful)
            {
                if (tokenResponse.Data != null)
                    setAccessData(tokenResponse.Data);
            }
        }

        private void setAccessData(TokenBody body)
        {
            accessToken = body.AccessToken;
            refreshToken = body.RefreshToken;
            expiresAt = calculateExpiryTime(body.ExpiresIn);
        }

        /// <summary>
        /// Counts expires_in seconds from the local clock, e.g. 600 puts the expiry ten minutes
        /// ahead.
        /// </summary>
        private DateTime calculateExpiryTime(int expiresIn)
        {
            return DateTime.Now.AddSeconds(expiresIn);
        }

        private void refreshAuthToken(ClientInfo oClientInfo, int lShopID)
        {
            
            // Renews with the password grant for client "administration" and scope "write", and
            // sends the stored refresh token as well.
            PasswordOAuthBody body = new PasswordOAuthBody
            {
                ClientId = "administration",
                GrantType = "password",
                Password = apiPassword,
                Scopes = "write",
                Username = apiUsername,
                RefreshToken = refreshToken
            };

            RestRequest restRequest = new RestRequest("/oauth/token", Method.POST, DataFormat.Json);

            restRequest.AddJsonBody(body);

            IRestResponse<TokenBody> tokenResponse = restClient.Execute<TokenBody>(restRequest);

            if (tokenResponse.IsSuccessful)
            {
                if (tokenResponse.Data != null)
                    setAccessData(tokenResponse.Data);
            }
        }

        /// <summary>
        /// Renews once expiresAt is at or before now. The request is then rebuilt so that its
        /// Authorization header carries the new token. Any exception from Execute is logged and
        /// returned as null.
        /// </summary>
        public IRestResponse Send(ClientInfo oClientInfo, int lShopID, IRestRequest request)
        {
            if ((expiresAt <= DateTime.Now) || expiresAt == null)
            {
                refreshAuthToken(oClientInfo, lShopID);
                request = GetRequest(oClientInfo, lShopID, request.Method, request.Resource, null, request.Parameters);
            }
            try
            {
                return restClient.Execute(request);
            }catch(Exception ex)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler bei der Ausführung eines Request: " + ex.Message, ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                return null;
            }
            
        }
        /// <summary>
        /// RequestLogging is read from the shop's configuration on each call and defaults to false.
        /// When it is on, the body's ToString() is logged before sending and the raw response
        /// content after.
        /// </summary>
        public IRestResponse Request(ClientInfo oClientInfo, int lShopID, Method method, string uri, object body = null, List<Parameter> parameters = null)
        {
            string strBody = "";
            bool bLogging = false;
            ShopConnectorConfigProperties config = new ShopConnectorConfigProperties();
            if (config.bLoad(oClientInfo, lShopID))
            {
                bLogging = config.oMember.get_bProp("RequestLogging", false);
            }
            if (body != null)
            {
                strBody = body.ToString();
            }

            if (bLogging)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Request: " + strBody, null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
            }
            IRestResponse res = Send(oClientInfo, lShopID, GetRequest(oClientInfo, lShopID, method, uri, body, parameters));

            if (bLogging)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Response: " + res.Content, null, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeInformation);
            }
            return res;
        }

        public IRestRequest GetRequest(ClientInfo oClientInfo, int lShopID, Method method, string uri, object body = null, List<Parameter> parameters = null)
        {
            // Only obtains a first token. Expired tokens are renewed in Send, not here.
            if (accessToken == null || refreshToken == null || expiresAt == null)
            {
                getAdminAccess();
            }
                
            IRestRequest request = new RestRequest(uri, method);
            request.AddHeader("Content-Type", "application/json");
            request.AddHeader("Accept", "application/json, text/json, text/x-json, text/javascript, application/xml, text/xml");
            // With no token held, the header reads just "Bearer ".
            request.AddHeader("Authorization", "Bearer " + accessToken);
           

            if (body != null)
            { 
                request.AddJsonBody(body);
            }
            // The logging flag is read again here, so with RequestLogging on, both Request and
            // this method write an entry. This one serializes the body with Json.NET.
            ShopConnectorConfigProperties config = new ShopConnectorConfigProperties();
            if (config.bLoad(oClientInfo, lShopID))
            {
                bool bLogging = config.oMember.get_bProp("RequestLogging", false);
                if (bLogging)
                {
                    ShopConnectorTools.bLogRequest(oClientInfo, lShopID, method.ToString(), uri, JsonConvert.SerializeObject(body));
                }
            }
            
            // A parameter error is logged and swallowed, and the request is returned with whatever
            // was added before the failure.
            try
            {
                if (parameters != null)
                    request = AddParameters(request, parameters);
            }
            catch (Exception ex)
            {
                ShopConnectorGeneral.CreateLogEntry(oClientInfo, "Fehler beim hinzufügen von Parametern: " + ex.Message, ex, lShopID, wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
            }
            

            return request;
        }

        /// <summary>
        /// AddOrUpdateParameter replaces an existing parameter of the same name. This lets callers
        /// override the default headers and lets a rebuilt request replace its old Authorization
        /// header.
        /// </summary>
        private IRestRequest AddParameters(IRestRequest request, List<Parameter> parameters)
        {
            foreach (Parameter parameter in parameters)
            {
                request.AddOrUpdateParameter(parameter);
            }
            return request;
        }
    }
}
