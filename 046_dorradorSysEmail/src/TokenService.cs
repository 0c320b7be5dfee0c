/*
 * Gets, caches and renews OAuth2 access tokens for one mail folder. The constructor chooses the
 * scope and token endpoint from the server host suffix, and for Office 365 also from the folder
 * type. It then loads the newest cached token for the folder from tsTempGeneral and refreshes it
 * if it expires within five minutes. gbGetToken exchanges an authorization code. Both that path
 * and refresh go through mbGetToken, which posts the form with Basic client credentials and stores
 * the access token, expiry and refresh token back into the cache row. gsGetToken turns the current
 * token into the Base64 XOAUTH2 string used for IMAP and SMTP login.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using Newtonsoft.Json.Linq;
using Microsoft.VisualBasic.CompilerServices;

namespace dorrador.Sys.Email
{
    public class TokenService
    {
        private ClientInfo _oClientInfo;
        private string _authority;
        private string _tenantName;
        private string _clientId;
        private string _clientSecret;
        private string _email;
        private string _server;
        private int _folderID;
        private string _scope;
        private string _refresh_token;
        private string _access_token;
        private DateTime _access_token_expires;
        public string authority;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _sAuthority;

        public string sAuthority => _sAuthority;

        /// <summary>
        /// Builds the service from loaded folder properties; the stored ClientSecret is decrypted
        /// before use.
        /// </summary>
        public TokenService(ClientInfo oClientInfo, DynamicObject oFolderInfo) : this(oClientInfo, oFolderInfo.get_lProp("FolderID"),
            oFolderInfo.get_sProp("TenantName"), oFolderInfo.get_sProp("Client"),
            PasswordHandler.gsGetDecryptedPassword(oFolderInfo.get_sProp("ClientSecret")), oFolderInfo.get_sProp("User"), oFolderInfo.get_sProp("Server"))
        {
        }

        public TokenService(ClientInfo oClientInfo, int lFolderID) : this(oClientInfo, FolderFunctions.goLoadFolderProperties(oClientInfo, lFolderID))
        {
        }

        public TokenService(ClientInfo oClientInfo, int lFolderID, string sTenantName, string sClientId, string sClientSecret, string sEmail, string sServer)
        {
            this._oClientInfo = oClientInfo;
            this._folderID = lFolderID;
            this._clientId = sClientId;
            this._clientSecret = sClientSecret;
            this._email = sEmail;

            // The server name is lowercased so that the suffix checks below ignore case.
            if (string.IsNullOrEmpty(sServer))
            {
                this._server = FolderFunctions.gsGetMailFolderProperty(oClientInfo, lFolderID, "Server").ToLower();
            }
            else
            {
                this._server = sServer.ToLower();
            }

            // The leading dot matters: "imap.gmail.com" matches, but a bare "gmail.com" does not
            // and falls through to the other branches.
            if (this._server.EndsWith(".gmail.com"))
            {
                // Scopes are URL-encoded here because gbGetToken appends them to the form body
                // unchanged.
                this._scope = HttpUtility.UrlEncode("https://mail.google.com/"); //Standard Google scope for Gmail
                this._authority = "https://oauth2.googleapis.com/token";
            }
            else if (this._server.EndsWith(".office365.com"))
            {
                // The Office 365 scope depends on the folder type, with encoded scopes joined by
                // "%20", an encoded space. Receiving types also get SMTP.Send, and mfOutgoing gets
                // only SMTP.Send.
                string folderType = FolderFunctions.gsGetFolderTypeName(oClientInfo, lFolderID);
                switch (folderType)
                {
                    case "mfIMAP":
                        this._scope = HttpUtility.UrlEncode("https://outlook.office365.com/IMAP.AccessAsUser.All") + "%20" +
                                     HttpUtility.UrlEncode("https://outlook.office365.com/SMTP.Send"); //Standard Microsoft scope for O365 IMAP
                        break;
                    case "mfEWS":
                        this._scope = HttpUtility.UrlEncode("https://outlook.office365.com/EWS.AccessAsUser.All") + "%20" +
                                     HttpUtility.UrlEncode("https://outlook.office365.com/SMTP.Send"); //Standard Microsoft scope for O365 EWS
                        break;
                    case "mfPOP3":
                        this._scope = HttpUtility.UrlEncode("https://outlook.office365.com/POP.AccessAsUser.All") + "%20" +
                                     HttpUtility.UrlEncode("https://outlook.office365.com/SMTP.Send"); //Standard Microsoft scope for O365 POP3
                        break;
                    case "mfOutgoing":
                        this._scope = HttpUtility.UrlEncode("https://outlook.office365.com/SMTP.Send"); //Standard Microsoft scope for O365 SMTP
                        break;
                    default:
                        // For any other folder type the constructor stops here: _authority and
                        // _scope stay null and no cached token is loaded, so mbGetToken returns
                        // false and gsGetToken returns null.
                        return;
                }

                // Any client ID, client secret or tenant not supplied is taken from the defaults
                // stored for UserID 'ALL'. The secret is decrypted like the per-folder one.
                if (string.IsNullOrEmpty(this._clientId))
                    this._clientId = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties",
                        "UserID='ALL' AND PropertyName='DefaultO365Client'");
                if (string.IsNullOrEmpty(this._clientSecret))
                    this._clientSecret =
                        PasswordHandler.gsGetDecryptedPassword(DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties",
                            "UserID='ALL' AND PropertyName='DefaultO365ClientSecret'"));
                if (string.IsNullOrEmpty(sTenantName))
                    sTenantName = DataMethods.gsGetDBValue(oClientInfo, "PropertyValue", "tdMailDefaultProperties",
                        "UserID='ALL' AND PropertyName='DefaultO365Tenant'");
                if (string.IsNullOrEmpty(sTenantName))
                    this._tenantName = "organizations"; // Use general endpoint for multi tenant
                else
                {
                    this._tenantName = sTenantName;
                }

                this._authority = string.Format(CultureInfo.InvariantCulture, "https://login.microsoftonline.com/{0}/oauth2/v2.0/token", this._tenantName);
            }
            else
            {
                // Servers that match neither suffix get no endpoint and no cached token.
                return;
            }

            // Reads the newest cache row for this folder by Date1, counting only rows where both
            // the access token (Text1) and refresh token (Text2) are present.
            QueryParams oParams = new QueryParams("TempType", "MailAccessToken");
            oParams.AddParamInt("MainID", _folderID);
            string sClause = "TempType=@TempType AND MainID=@MainID AND Text1 IS NOT NULL AND Text2 IS NOT NULL";
            var rs = DataMethods.gfrsGetFastRecordsetPQ(this._oClientInfo, "TOP 1 Text1,Date1,Text2", "tsTempGeneral", sClause,
                oParams, "", "Date1 desc");
            // Columns come back in select order: 0 is Text1, the access token; 1 is Date1, its
            // expiry; 2 is Text2, the refresh token.
            if (!rs.EOF)
            {
                this._access_token = rs[0].sValue;
                this._access_token_expires = rs[1].dtValue;
                this._refresh_token = rs[2].sValue;
                
                // For example, at 10:00 an expiry of 10:04 triggers a refresh but 10:06 does not.
                // If the refresh fails, mbGetToken clears the loaded token.
                if(DateTime.Compare(_access_token_expires, DateTime.Now.AddMinutes(5)) < 0) // Check if token is valid for at least 5 additional minutes 
                    this.mbGetToken("grant_type=refresh_token&refresh_token=" + this._refresh_token);
            }
        }

        /// <summary>
        /// Returns null unless both an email and an access token are present.
        /// </summary>
        public string gsGetToken()
        {
            if (string.IsNullOrEmpty(this._email) || string.IsNullOrEmpty(this._access_token)) return null;

            // Produces Base64 of the ASCII text "user=" + email + \x01 + "auth=Bearer " + token +
            // \x01\x01, the XOAUTH2 initial client response.
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("user={0}{1}auth=Bearer {2}{1}{1}", _email, '\x0001', _access_token)));
        }

        public string gsGetAccessToken()
        {
            return _access_token;
        }

        /// <summary>
        /// Uses the same five-minute margin as the constructor, so a token within five minutes of
        /// expiry counts as not authorized.
        /// </summary>
        public bool bAuthorized()
        {
            return !string.IsNullOrEmpty(_access_token) && DateTime.Compare(_access_token_expires, DateTime.Now.AddMinutes(5)) > 0; // Check if token is valid for at least 5 additional minutes   
        }

        /// <summary>
        /// Builds an authorization_code grant form. The code verifier is added only when one is
        /// given, as in PKCE, and the scope only when the constructor set one; the values are
        /// appended as passed.
        /// </summary>
        public bool gbGetToken(string sCode, string sCodeVerifier, string sRredirectUri)
        {
            string sFormData = "grant_type=authorization_code";
            sFormData += "&code=" + sCode;

            if (!string.IsNullOrEmpty(sCodeVerifier))
                sFormData += "&code_verifier=" + sCodeVerifier;

            sFormData += "&redirect_uri=" + sRredirectUri;
            if (!string.IsNullOrEmpty(_scope))
                sFormData += "&scope=" + _scope;
            return this.mbGetToken(sFormData);
        }

        /// <summary>
        /// Posts the form to the token endpoint and, on HTTP 200, caches the result in memory and
        /// in tsTempGeneral. It returns false before any request, and without clearing the current
        /// token, when the client ID, secret or endpoint is missing.
        /// </summary>
        private bool mbGetToken(string sFormData)
        {
            if (string.IsNullOrEmpty(this._clientId) || string.IsNullOrEmpty(this._clientSecret) || string.IsNullOrEmpty(this._authority)) return false;

            string sErrorMessage = null;
            // This sets the protocol for the whole process, not only for this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                byte[] postBytes = Encoding.ASCII.GetBytes(sFormData);
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(_authority);
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.Method = "POST";
                webRequest.ContentLength = postBytes.Length;
                // Client credentials go as a Basic header: Base64 of the UTF-8 text
                // "clientId:clientSecret".
                webRequest.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(this._clientId + ":" + this._clientSecret)));
                webRequest.Headers.Add("X-Requested-With", "");
                webRequest.PreAuthenticate = true;

                using (Stream requestStream = webRequest.GetRequestStream())
                {
                    requestStream.Write(postBytes, 0, postBytes.Length);
                }

                int lStatus = 0;
                // Any status other than 200, including 0 when no response arrived, falls through
                // to the failure path below.
                string sResult = msGetResponse(ref lStatus, ref sErrorMessage, webRequest);
                if (lStatus == 200)
                {
                    JObject authresponse = JObject.Parse(sResult);
                    string refreshtoken = (string)authresponse["refresh_token"];
                    _access_token = (string)authresponse["access_token"];
                    // Expiry is measured from local now; for example, expires_in of 3600 makes it
                    // one hour from now.
                    _access_token_expires = DateTime.Now.AddSeconds(DataTypeFunctions.glCInt((string)authresponse["expires_in"]));
                    string sClause = "TempType=@TempType AND MainID=@MainID";
                    QueryParams oParams = new QueryParams("TempType", "MailAccessToken");
                    oParams.AddParamInt("MainID", this._folderID);
                    oParams.AddParamDateTime("Date1", _access_token_expires);
                    // Keeps one row per folder for this TempType: Date1 is updated when the row
                    // exists, otherwise a row is inserted with the current user.
                    if (DataMethods.gbDBExistsPQ(this._oClientInfo, "1", "tsTempGeneral", sClause, oParams))
                        DataMethods2.glDBUpdatePQ(this._oClientInfo, "tsTempGeneral", "Date1=@Date1", sClause, oParams);
                    else
                    {
                        oParams.AddParamString("User", this._oClientInfo.oClientProperties.sCurrentUser);
                        DataMethods2.glDBExecutePQ(this._oClientInfo, "INSERT INTO tsTempGeneral(TempType,UserInitials,MainID,Date1) VALUES (@TempType,@User,@MainID,@Date1)", oParams);
                    }

                    // The token text is written as a memo only after the row is sure to exist.
                    DataMethods2.gbUpdateMemoPQ(this._oClientInfo, "tsTempGeneral", "Text1", this._access_token, sClause, oParams);
                    
                    // A refresh response may omit refresh_token; the earlier one is then kept in
                    // memory and in the cache.
                    if (!string.IsNullOrEmpty(refreshtoken))
                    {
                        _refresh_token = refreshtoken;
                        DataMethods2.gbUpdateMemoPQ(this._oClientInfo, "tsTempGeneral", "Text2", this._refresh_token, sClause, oParams);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e = ex;
                this.mAddErrorMessage(e);
                ProjectData.ClearProjectError();
            }

            // On every failure the HTTP error text, if any, is recorded, and the token and expiry
            // are cleared so that bAuthorized returns false.
            if (!string.IsNullOrEmpty(sErrorMessage))
                this._oClientInfo.oErrors.bAdd(sErrorMessage);
            _access_token = null;
            _access_token_expires = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// Returns the response body and sets the status code. On a WebException it logs the
        /// exception, takes the status from the error response when there is one, records the
        /// message and returns an empty string. Other exceptions reach mbGetToken's catch.
        /// </summary>
        private string msGetResponse(ref int lStatusCode, ref string sErrorMessage, HttpWebRequest oRequest)
        {
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)oRequest.GetResponse())
                {
                    lStatusCode = (int)response.StatusCode;
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (WebException ex)
            {
                ProjectData.SetProjectError(ex);
                var e = ex;
                _oClientInfo.LogSysEvent(e.ToString());
                if (e.Response != null)
                {
                    using (HttpWebResponse response = (HttpWebResponse)e.Response)
                    {
                        lStatusCode = (int)response.StatusCode;
                    }
                }

                // A message already passed in by the caller is kept rather than overwritten.
                if (string.IsNullOrEmpty(sErrorMessage))
                    sErrorMessage = e.Message;
                ProjectData.ClearProjectError();
            }

            return string.Empty;
        }

        /// <summary>
        /// Wraps the exception message in a fixed user-facing text.
        /// </summary>
        private string msGetErrorMessage(Exception ex)
        {
            return "Der Aufruf der Schnittstelle war fehlerhaft. Fehler: " + ex.Message + ". Bitte versuchen Sie es später erneut.";
        }

        /// <summary>
        /// Adds the formatted message to the client's error list and logs the full exception.
        /// </summary>
        private void mAddErrorMessage(Exception ex)
        {
            string sErrorMessage = msGetErrorMessage(ex);
            this._oClientInfo.oErrors.bAdd(sErrorMessage);
            _oClientInfo.LogSysEvent(ex.ToString());
        }
    }
}
