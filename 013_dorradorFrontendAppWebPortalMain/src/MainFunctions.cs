/*
 * Resolves the per-request session state of a web portal from the portal name in the "Key" query
 * parameter. goGetClientInfo reuses a ClientInfo session found through the KeepClientID parameter,
 * portal or generic cookies, or the ClientID parameter, and otherwise logs a new session into the
 * database mapped to the portal. goGetPortalInfo wraps that session in a PortalInfo carrying
 * language, cookie policy, edit modes and login state. It tries logins from an encrypted Info
 * parameter, a login cookie and an encrypted LIP link. glGetPage then picks the page ID to render,
 * and gbExecuteCommand runs a posted element command through a dynamically created WPElement.
 * Session-wide state is shared through client values such as WP_PortalName, WP_PortalID and
 * WP_Language, which goGetClientInfo writes and goGetPortalInfo reads.
 */
using System;
using System.Collections.Generic;
using System.Web;




using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.CMS.ASPCMS;




//' @member 
//'==============================================================
//' <summary>M:goGetClientInfo
//' Gets the Client Info for an existing multi session client or
//' starts a new session for a new client
//' </summary> 
//' <param name="Request"></param>
//' <param name="Application"></param>
//' <param name="Response"></param>
//' <param name="sErrText"></param>
//' <returns> dorrador.Sys.Data.ClientInfo
//'          </returns>
//' <remarks>
//' This function checks if there are CGI parameters containing any ClientID for multi-session applications
//' supplied by the client. If a valid ClientID identifying a client session is found, the ClientInfo object
//' for this session is retrieved and returned by this function.
//' 
//' In case the ClientID of a client session is not valid any more, or in case of first time contacts to
//' the system where no ClientID could be found, a new client session will be activated.
//' </remarks>
//'==============================================================


namespace dorrador.FrontendApp.WebPortal.Main
{
    /// <summary>
    /// Stateless static helpers: everything that must survive between requests is kept in the
    /// ClientInfo session, its client values or the web portal params, never in fields of this
    /// class.
    /// </summary>
    public class MainFunctions
    {

        /// <summary>
        /// Returns null with sErrText set when the portal name cannot be resolved, the global login
        /// or portal mapping fails, the database login fails, or a host URL filter blocks the
        /// request; on success sErrText is left as passed in. Candidate IDs are tried in order:
        /// KeepClientID parameter, portal cookie, generic cookie, then the ClientID parameter. Each
        /// found session can still be discarded by later checks, in which case a new session is
        /// created.
        /// </summary>
        public static ClientInfo goGetClientInfo(HttpRequest Request, HttpApplicationState Application, HttpResponse Response, ref string sErrText)
        {
            // Holds the candidate session ID; each source below is only consulted while this is
            // still empty.
            string sClientID = "";
            // Stays null until a session is restored or created; every later validation step may
            // reset it to null to force a new login.
            ClientInfo oClientInfo = null;
            string sAppName = Convert.ToString(Application["AppName"]);
            // True when the ID came from KeepClientID; such sessions survive the no-cookies rule
            // below but need the KeepClientIDCall client value.
            bool bClientIDCall = false;
            // Set when the ID comes from the ClientID URL parameter or a new session is created;
            // it enables the remote IP check and the rewriting of the session cookies at the end.
            bool bNewSession = false;
            bool bProbeClientID = false;
           
            // Disable Tracking by DNT
            bool bDoNotTrack = Request.Headers["DNT"] == "1";
            
            // Get Portal
            var sPortalName = gsGetPortalName(Request);
            // Without a portal name nothing can be mapped to a database, so the call fails before
            // any session lookup.
            if (string.IsNullOrEmpty(sPortalName))
            {
                sErrText = "Der Portalname konnte nicht aufgelöst werden";
                return null;
            }

            // Get ClientID from URL parameters
            sClientID = Request.QueryString["KeepClientID"];
            // A KeepClientID value takes precedence over both cookies, which are then not read at
            // all.
            if (!String.IsNullOrEmpty(sClientID))
            {
                bProbeClientID = true;  // allow different IP
                bClientIDCall = true;
            }
            
            // try to get ClientID from session cookie (specific for portal first)
            if (String.IsNullOrEmpty(sClientID))
            {
                // Any exception from reading the cookie is swallowed, leaving sClientID empty so
                // the next source is tried.
                try
                {
                    // Reads the cookie named "ClientID_" plus the portal name exactly as taken
                    // from the Key parameter.
                    if (Request.Cookies.Get("ClientID_" + sPortalName) != null)
                        sClientID = Request.Cookies.Get("ClientID_" + sPortalName).Value;
                }
                catch
                {
                    // cookie problems
                }
            }

            // try to get ClientID from session cookie (generic)
            if (String.IsNullOrEmpty(sClientID))
            {
                // The generic cookie is the fallback for requests that carry no portal-specific
                // cookie.
                try
                {
                    if (Request.Cookies.Get("ClientID") != null)
                        sClientID = Request.Cookies.Get("ClientID").Value;
                }
                catch
                {
                    // cookie problems
                }

            }

            // try to restore session from ClientID
            if (!String.IsNullOrEmpty(sClientID))
            {
                // try to restore the CGI session
                oClientInfo = ClientLogin.goGetClientInfo(sClientID, sAppName);
                
                
                // Reuse through KeepClientID is only accepted when the session itself holds "-1"
                // in WebPortalParams_KeepClientIDCall.
                if (oClientInfo != null)
                {
                    if (bClientIDCall)
                    {
                        // Any other stored value, including the "" default, clears the ID so the
                        // ClientID parameter is tried next.
                        string sWPParam = ClientValues.gsGetClientValue(oClientInfo, "WebPortalParams_KeepClientIDCall", "");
                        if (sWPParam != "-1")
                        {
                            sClientID = ""; oClientInfo = null;
                        }
                    }
                }
                

                // Sessions found through cookies are dropped when cookies are switched off
                // globally or for this portal, since such a portal is not meant to carry its
                // session in cookies.
                if (oClientInfo != null)
                {
                    // The general property is checked first; the per-portal flag in tdWPPortals is
                    // read only when the property is false.
                    bool bDontUseCookies = GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebportalDontUseCookies", false);
                    if (!bDontUseCookies)
                    {
                        bDontUseCookies = dorrador.Sys.Data.DataMethods.gbGetDBValue(oClientInfo, "DontUseCookies", "tdWPPortals", "PortalName=" + sPortalName.gs2Sql());
                    }
                    // A KeepClientID session is kept even with cookies disabled, because its ID
                    // came from the URL.
                    if (bDontUseCookies && !bClientIDCall)
                    {
                        sClientID = ""; oClientInfo = null;
                    }
                }
                else
                    sClientID = "";
                
                
            } // end: url parameter client id found

            // try to get client id from URL
            if (string.IsNullOrEmpty(sClientID))
            {
                // Last source is the ClientID query parameter; bNewSession is set even when this
                // parameter is absent.
                sClientID = Request.QueryString["ClientID"];
                // Setting this here means cookies are rewritten for sessions taken from the URL,
                // but not for sessions restored from a cookie.
                bNewSession = true;
            }

            // A non-empty ID here comes either from the ClientID parameter or from a session
            // already restored above; either way the lookup is repeated.
            if (!String.IsNullOrEmpty(sClientID))
            {
                // try to restore the CGI session

                oClientInfo = ClientLogin.goGetClientInfo(sClientID, sAppName);
                // The IP check only applies to IDs taken from the ClientID parameter, and it is
                // skipped when the session's WebPortal_DoNotCheckRemoteID value converts to true.
                if (bNewSession && oClientInfo != null)
                {
                    // check optional there is a different remote IP
                    if (!DataTypeFunctions.gbCBool(ClientValues.glGetClientValue(oClientInfo, "WebPortal_DoNotCheckRemoteID", 0)))
                    {
                        // Only the first 15 characters of REMOTE_ADDR are compared; the stored
                        // value is truncated the same way when it is saved further down.
                        string sIP = StringFunctions.Left(Request.ServerVariables["REMOTE_ADDR"], 15);
                        // An empty remote address skips the comparison and keeps the session.
                        if (!String.IsNullOrEmpty(sIP))
                        {
                            // Any difference from the address saved at session creation discards
                            // the session, so a link with a ClientID opened from another address
                            // gets a new session.
                            string sOldIP = ClientValues.gsGetClientValue(oClientInfo, "WebPortal_RemoteIPAddr", "");
                            if (sOldIP != sIP) oClientInfo = null;
                        }
                    }
                }
                
                // A session created for another portal is only reused when mbPortalsDiff finds
                // both portals on the same database and division.
                if (oClientInfo != null)
                {
                    // check for same portal request
                    if (sPortalName != ClientValues.gsGetClientValue(oClientInfo, "WP_PortalName", ""))
                    {
                        // mbPortalsDiff also rewrites WP_PortalName and WP_PortalID on the session
                        // when it returns false.
                        if (mbPortalsDiff(oClientInfo, ClientValues.gsGetClientValue(oClientInfo, "WP_PortalName", ""), sPortalName))
                            oClientInfo = null;
                    }
                }
                
            } // end: client id found
            
            // Only assigned when a new session is created below; for a reused session it stays 0
            // and is used as such in the cookie query further down.
            int lPortalID = 0;
            // A new session is built in two steps: a short global login to read the portal
            // mapping, then a real login to the mapped database.
            if (oClientInfo == null)
            {            
                
                // create new client connection:
                ClientInfo oClientInfoNew = ClientInfoMethods.goCreateClientInfo("WebShop", StringFunctions.gsEncryptString("web"), sAppName);
                if (oClientInfoNew == null)
                {
                    sErrText = "Anmeldung an der Globalen DB nicht möglich";
                    return null;
                }
                
                // Without gbInitLogin the temporary client cannot query the global data source.
                if (!ClientLogin.gbInitLogin(oClientInfoNew))
                {
                    sErrText = "Fehler beim Initialisieren der Anmeldung an der Globalen DB";
                    return null;
                }

                // map portal to database
                FastRecordset oPortalMapping = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfoNew, "DatabaseName,DivisionNr,LanguageID,PortalID", "tdWebPortals", "PortalName=" + sPortalName.gsStr2Sql(), "", "", wfEnumDataSources.wfDataSourceGlobal);
                // No tdWebPortals row for the portal name means the portal is unknown and the call
                // fails.
                if (oPortalMapping.EOF)
                {
                    sErrText = "Das Portal '" + sPortalName + "' konnte nicht geöffnet werden";
                    return null;
                }
                // Column indexes follow the select list: database, division, language and portal
                // ID.
                string sDatabase = oPortalMapping[0].sValue;
                int lDivision = oPortalMapping[1].lValue;
                string sLanguage = oPortalMapping[2].sValue;
                lPortalID = oPortalMapping[3].lValue;
                oPortalMapping.Close();
                // The temporary global session is logged off once the mapping has been read; only
                // its values are kept.
                ClientLogin.gbLogoff(oClientInfoNew);

                // reinit
                oClientInfo = Sys.Main.Tools.goLoginUser("WebShop", "web", sDatabase, sAppName, lDivision, System.DateTime.MinValue);
                // goLoginUser receives the same user and the plain password text, and opens a
                // session on the mapped database and division.
                if (oClientInfo != null)
                {
                    // Marks the session as new so the cookies pointing to it are written at the
                    // end.
                    bNewSession = true;
                    // An ID longer than 40 characters is discarded before it is used in the log
                    // lookup.
                    if (StringFunctions.Len(sClientID) > 40) sClientID = ""; // ungültig
                    // set portal information
                    ClientValues.gbSetClientValue(oClientInfo, "WP_PortalName", sPortalName);
                    // WP_Language holds the portal's LanguageID; goGetPortalInfo uses it as the
                    // session language.
                    ClientValues.gbSetClientValue(oClientInfo, "WP_Language", sLanguage);
                    ClientValues.gbSetClientValue(oClientInfo, "WP_PortalID", lPortalID);
                    // check inherit logcients                  
                    try
                    {
                        // Reads the click date of the last log position recorded for the previous
                        // ClientID; any failure, including a missing row, leaves logging
                        // unchanged.
                        System.DateTime dLCDate = dorrador.Sys.Data.DataMethods.gdtGetDBValue(oClientInfo, "ClickDate", "tdWPLogPos lp INNER JOIN tdWPLog l ON l.LogID=lp.LogID AND lp.LogPosID=l.LastLogPosID", "l.ClientID=" + sClientID.gs2Sql(), System.DateTime.MinValue, wfEnumDataSources.wfDataSourceGlobal);
                        // The previous ID is inherited only when its last click lies less than
                        // 1800 seconds back. Example: a click 10 minutes ago gives 600 seconds, so
                        // WP_LogClientID is set and goGetPortalInfo logs under the old ID.
                        if (DataTypeFunctions.gbDate(dLCDate))
                        {
                            // 30 mins
                            if (DataTypeFunctions.DateDiff("s", dLCDate, System.DateTime.Now) < 1800)
                                ClientValues.gbSetClientValue(oClientInfo, "WP_LogClientID", sClientID);
                        }
                    }
                    catch
                    {
                        // do nothing
                    }
                    
                    // optional remote ID
                    ClientValues.gbSetClientValue(oClientInfo, "WebPortal_RemoteIPAddr", StringFunctions.Left(Request.ServerVariables["REMOTE_ADDR"], 15));
                }
                else
                {
                    // A failed database login reports the mapped database name and the portal ID.
                    sErrText = "Fehler beim Anmelden an " + sDatabase + "(" + lPortalID + ")";
                    return null;
                }
            }           

            if (oClientInfo != null)
            {
                
                // The application-level paths are copied onto every returned session, reused or
                // new.
                oClientInfo.sWebPageRoot = Convert.ToString(Application["WebPageRoot"]);
                oClientInfo.sAppName = Convert.ToString(Application["AppName"]);
                oClientInfo.sAppPath = Convert.ToString(Application["AppPath"]);
                oClientInfo.sDocPath = Convert.ToString(Application["DocPath"]);
                
                // A long-lived "Shop" session whose booking date is not today is moved to today's
                // date and period, so sessions that span midnight book on the current day.
                if (oClientInfo.oClientProperties.dtBookingDate != DateTime.Today &&
                    oClientInfo.oClientProperties.sCurrentUser == "Shop")
                {
                    int lNewPeriod = Period.glDate2Period(oClientInfo, System.DateTime.Today);
                    ClientInfoMethods.gbSetClientInfoSession(oClientInfo, oClientInfo.oClientProperties.lDivisionNr, System.DateTime.Today, lNewPeriod);
                    // Writes the session's updated sClientInfo into its client properties after
                    // the date and period change.
                    oClientInfo.oClientProperties.SetClientInfo = oClientInfo.sClientInfo;
                }
            }

            if (oClientInfo != null)
            {
                // The host is matched against tdWebPortalURLFilter through a parameterized query;
                // hosts without a row pass unchecked.
                string sHost = Request.ServerVariables["HTTP_HOST"];                           
                string sDBName = dorrador.Sys.Data.DataMethods.gsGetDBValuePQ(oClientInfo, "DBName", "tdWebPortalURLFilter", "HostURL=@HostURL", new QueryParams("HostURL", sHost), "", wfEnumDataSources.wfDataSourceGlobal);
                if (sDBName.bIsNotNullOrEmpty())
                {
                    // The filtered host is only allowed when its DBName matches the session's
                    // current database, ignoring case; otherwise the call fails with the host
                    // named in the message.
                    if (sDBName.ToLower() != oClientInfo.oClientProperties.get_sCurrentDatabase(false).ToLower())
                    {
                        sErrText = "Der Aufruf wurde aufgrund eines URL-Filters füt den Host $1 gesperrt.";
                        sErrText = sErrText.Replace("$1", sHost);
                        return null;
                    }
                }

                
            }

            // ClientID Parameter --> Cookies
            if (bNewSession && oClientInfo != null)
            {
                // The same two-stage cookie switch as above, here keyed by portal ID, decides
                // whether the session cookies are written.
                bool bDontUseCookies = GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebportalDontUseCookies", false);
                if (!bDontUseCookies)
                {
                    bDontUseCookies = dorrador.Sys.Data.DataMethods.gbGetDBValue(oClientInfo, "DontUseCookies", "tdWPPortals", "PortalID=" + lPortalID.ToString());
                }
                // Cookies are also skipped when the browser capabilities report no cookie support.
                if (!bDontUseCookies && Request.Browser.Cookies)
                {
                    // Any failure while writing cookies is logged and ignored, so the session is
                    // still returned.
                    try
                    {
                        // Cookie names use the lower-cased portal name.
                        string sPortal = sPortalName.ToLower();
                        // Removing the old cookies from both collections before adding keeps a
                        // single ClientID_ and a single ClientID cookie per response.
                        Response.Cookies.Remove("ClientID_" + sPortal); 
                        Request.Cookies.Remove("ClientID_" + sPortal);
                        Request.Cookies.Remove("ClientID");
                        Response.Cookies.Remove("ClientID");
                        // Both cookies carry the session ID; without an Expires value they are
                        // browser-session cookies.
                        Response.Cookies.Add(new HttpCookie("ClientID_" + sPortal, oClientInfo.sClientID));
                        Response.Cookies.Add(new HttpCookie("ClientID", oClientInfo.sClientID));
                        // With the DNT header set to "1" both cookies are given a 30-minute
                        // expiry.
                        if (bDoNotTrack)
                        {
                            Response.Cookies["ClientID"].Expires = System.DateTime.Now.AddMinutes(30);
                            Response.Cookies["ClientID_" + sPortal].Expires = System.DateTime.Now.AddMinutes(30);
                        }

                        // The SameSite mode is a general property per portal ID; when it is blank
                        // neither SameSite nor Secure is set.
                        string sSameSiteMode = GeneralProperties.gsGetGeneralProperty(oClientInfo, "WebportalCookieSameSiteMode_" + lPortalID.ToString(), string.Empty);
                        if (!string.IsNullOrWhiteSpace(sSameSiteMode))
                            mSetSameSite(Response, sPortal, sSameSiteMode);
                        // HttpOnly keeps the session ID cookies out of client-side scripts.
                        Response.Cookies["ClientID"].HttpOnly = true;
                        Response.Cookies["ClientID_" + sPortal].HttpOnly = true;

                    }
                    catch(Exception ex)
                    {
                        oClientInfo.LogSysEvent("webportal: Error read/write/create cookies: " + ex.Message);
                        // ignore cookie problems
                    }
                }
            }
                        
            // Returns the restored or newly created session.
            return oClientInfo;
        }

        /// <summary>
        /// Passes a null Response; the steps later in the request that check oResponse for null
        /// then skip cookie renewal and status codes.
        /// </summary>
        public static PortalInfo goGetPortalInfo(ClientInfo oClientInfo, HttpRequest Request)
        {
            return goGetPortalInfo(oClientInfo, Request, null);
        }

        /// <summary>
        /// Builds the PortalInfo for one request from the session returned by goGetClientInfo. It
        /// also runs the login steps in a fixed order: Info parameter, login cookie, the
        /// cross-portal check, then the LIP link. A later step only acts when the earlier ones left
        /// the user logged out or, for the check, logged in by hash.
        /// </summary>
        public static PortalInfo goGetPortalInfo(ClientInfo oClientInfo, HttpRequest Request, HttpResponse Response)
        {
            PortalInfo oPortalInfo = new PortalInfo();
            oPortalInfo.bDoNotTrack = Request.Headers["DNT"] == "1";
            oPortalInfo.sBrowserType = Request.Browser.Type;
            oPortalInfo.sUserAgent = Request.UserAgent;
            oPortalInfo.oRequest = Request;
            oPortalInfo.oResponse = Response;
            oPortalInfo.sBrowserVersion = Request.Browser.Version;
            oPortalInfo.oClientInfo = oClientInfo;
            oPortalInfo.sPortalName = ClientValues.gsGetClientValue(oClientInfo, "WP_PortalName", "");
            // WP_PortalID is cached in the session; a missing or 0 value is looked up by portal
            // name in global data and written back.
            oPortalInfo.lPortalID = DataTypeFunctions.glCInt(ClientValues.gsGetClientValue(oClientInfo, "WP_PortalID", ""));
            if (oPortalInfo.lPortalID == 0)
            {
                oPortalInfo.lPortalID = DataMethods.glGetDBValue(oClientInfo, "PortalID", "tdWebPortals", "PortalName=" + oPortalInfo.sPortalName.gsStr2Sql(), 0, wfEnumDataSources.wfDataSourceGlobal);
                ClientValues.gbSetClientValue(oClientInfo, "WP_PortalID", oPortalInfo.lPortalID);
            }

            // access cookies allowed?
            bool bDontUseCookies = GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebportalDontUseCookies", false);
            if (!bDontUseCookies)
            {
                bDontUseCookies = dorrador.Sys.Data.DataMethods.gbGetDBValue(oClientInfo, "DontUseCookies", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID.ToString());
            }
            // Cookies are used only when neither switch disables them and the browser supports
            // them.
            oPortalInfo.bUseCookies = !bDontUseCookies && Request.Browser.Cookies;
            
            // get client policy settings
            if (oPortalInfo.bUseCookies)
            {
                // The consent cookie is per portal ID; its wfPolicy subkey is converted to an
                // integer and cast to wfCookiePolicy, and wfPolicyDetails is kept as text.
                HttpCookie oPolicyCookie = oPortalInfo.oRequest.Cookies["wfPortalCookiePolicy_" + oPortalInfo.lPortalID.ToString()];
                if (oPolicyCookie == null)
                    oPortalInfo.lCookiePolicy = wfCookiePolicy.Unset;
                else
                {
                    oPortalInfo.sCookiePolicyDetails = oPolicyCookie.Values["wfPolicyDetails"];
                    // The cookie value is taken as given, so any integer that glCInt yields
                    // becomes the policy value.
                    oPortalInfo.lCookiePolicy = (wfCookiePolicy)(DataTypeFunctions.glCInt((string)oPolicyCookie.Values["wfPolicy"]));
                }
            }
            else
                oPortalInfo.lCookiePolicy = wfCookiePolicy.Unset;
            
            
            // Portal Language
            oPortalInfo.sDefaultTextLanguage = ClientValues.gsGetClientValue(oClientInfo, "WP_DefaultLanguage", "");
            // The default text language is cached in WP_DefaultLanguage after the first database
            // read; "D" is used when the portal row has none.
            if (string.IsNullOrEmpty(oPortalInfo.sDefaultTextLanguage))
            {
                oPortalInfo.sDefaultTextLanguage = DataMethods.gsGetDBValue(oClientInfo, "DefaultLanguage", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID.ToString());                
                if (string.IsNullOrEmpty(oPortalInfo.sDefaultTextLanguage)) oPortalInfo.sDefaultTextLanguage = "D";
                ClientValues.gbSetClientValue(oClientInfo, "WP_DefaultLanguage", oPortalInfo.sDefaultTextLanguage);
            }
            // The session language from the portal mapping wins, with the default text language as
            // fallback.
            oPortalInfo.sLanguage = ClientValues.gsGetClientValue(oClientInfo, "WP_Language", "");
            if (string.IsNullOrEmpty(oPortalInfo.sLanguage)) oPortalInfo.sLanguage = oPortalInfo.sDefaultTextLanguage;
            
            // Logging runs under the inherited ID from goGetClientInfo when there is one,
            // otherwise under the session's own ID.
            oPortalInfo.sLogClientID = ClientValues.gsGetClientValue(oClientInfo, "WP_LogClientID", "");
            if (String.IsNullOrEmpty(oPortalInfo.sLogClientID)) oPortalInfo.sLogClientID = oClientInfo.sClientID;

            // The main log entry is written after sLogClientID and the languages are set, because
            // it receives the PortalInfo built so far.
            oPortalInfo.lLogID = LogFunctions.glMainLog(oPortalInfo, Request);


            // active SSL yes/no?
            if (StringFunctions.UCase(Request.ServerVariables["HTTPS"]) == "ON") oPortalInfo.bSSL = true;
            
            // Parameter edit mode?
            if (Request.QueryString["EditMode"] == "0")
            {
                // EditMode is stored in the web portal params, so "-1" once switches edit mode on
                // for later requests until a request passes "0".
                Toolfunctions.gbSetWebPortalParam(oPortalInfo, "EditMode", "0");
                oPortalInfo.bInEditMode = false;
            }
            else if (Request.QueryString["EditMode"] == "-1" || Toolfunctions.glGetWebPortalParam(oPortalInfo, "EditMode") == -1)
            {
                // With no EditMode parameter the stored "-1" keeps edit mode on; any other stored
                // value leaves bInEditMode at its default.
                Toolfunctions.gbSetWebPortalParam(oPortalInfo, "EditMode", "-1");
                oPortalInfo.bInEditMode = true;
            }
            //Parameter editorial mode?
            if (Request.QueryString["EditorialMode"] == "0")
            {
                // EditorialMode follows the same sticky pattern as EditMode.
                Toolfunctions.gbSetWebPortalParam(oPortalInfo, "EditorialMode", "0");
                oPortalInfo.bEditorialMode = false;
            }
            else if (Request.QueryString["EditorialMode"] == "-1" || Toolfunctions.glGetWebPortalParam(oPortalInfo, "EditorialMode") == -1)
            {
                // Writes "-1" again on each request that continues editorial mode, keeping the
                // stored flag in place.
                Toolfunctions.gbSetWebPortalParam(oPortalInfo, "EditorialMode", "-1");
                oPortalInfo.bEditorialMode = true;
            }

            // special function: login user into shop and switch to editorial mode:
            oPortalInfo.bTextEditorialMode = (oPortalInfo.oClientInfo.oClientProperties.sCurrentUser.ToLower() != "shop" && ClientValues.glGetClientValue(oClientInfo, "WebportalEditorialMode_" + oPortalInfo.lPortalID.ToString(), 0) == -1);

            // get common standard values
            if (oPortalInfo.lPortalID != 0)
                oPortalInfo.bInitDefaultValues();

            // Get special parameters
            string sWPParams = Request.QueryString["WPParams"];
            // Encrypted WPParams are read after bInitDefaultValues, so their values are applied
            // after the portal defaults.
            if (!String.IsNullOrEmpty(sWPParams))
                Toolfunctions.gReadEncryptedParams(oPortalInfo, sWPParams);

            // Get info url parameters
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "AllowPortalLoginByInfoParam", false))
            {
                // Login through Info only runs when the AllowPortalLoginByInfoParam general
                // property is true; the decrypted text is split as "username;password".
                string sInfoParam = Request.QueryString["Info"];
                if (!String.IsNullOrEmpty(sInfoParam))
                {
                    sInfoParam = ASPCMSFunctions.gsDecryptDirectCMSPassword(sInfoParam);
                    // A decrypted value without ";" is ignored; only the first two fields are
                    // used.
                    if (sInfoParam.Contains(";"))
                    {
                        // This login accepts e-mail addresses as user names; a failed attempt is
                        // written to the system event log with the user name.
                        LogInParams oParams = new LogInParams();
                        oParams.bAcceptEMail = true;
                        string sUsername = sInfoParam.Split(new char[] { ';' })[0];
                        string sPassword = sInfoParam.Split(new char[] { ';' })[1];
                        if (!LogInFunctions.gbLogin(oPortalInfo, sUsername, sPassword, oParams))
                            BasicFunctions.LogSysEvent("wfAspWebPortal: MainFunctions: goGetPortalInfo: Login Error for Username: " + sUsername, "dorrador", wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    }
                }
            }

            // Logon from Cookies
            if (!oPortalInfo.oLogInInfo.bLoggedIn && oPortalInfo.bUseCookies)
                mbLoginByCookies(oPortalInfo);
                
            // Check if portal links login via parameter are allowed
            if (oPortalInfo.oLogInInfo.bLoggedInBySysHash && oPortalInfo.oLogInInfo.lSysHashLoggedInPortalID != oPortalInfo.lPortalID)
            {
                // A hash login made for another portal is rechecked against this portal's
                // AllowPortalURLLogin value: 0 never allows it, 1 defers to the flag on the
                // contact or address, 2 keeps the address check.
                int lLPAllowed = dorrador.Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AllowPortalURLLogin", "tdWPPortals", string.Concat("PortalID=", oPortalInfo.lPortalID), 0);
                bool bIDTypeCorrect = true;
                // An address differing from the one the hash login used marks the login as invalid
                // before the switch.
                if (oPortalInfo.oLogInInfo.lSysHashLoggedInAddressID != oPortalInfo.oLogInInfo.lAddressID)
                    bIDTypeCorrect = false;

                // Case 1 replaces that result with the contact or address flag, case 2 keeps it,
                // and values other than 0, 1 and 2 also keep it.
                switch (lLPAllowed)
                {
                    case 0:
                        bIDTypeCorrect = false; // never allowed
                        break;
                    case 1: // Check if adr/contact allows login vai url parameter
                        if (oPortalInfo.oLogInInfo.lContactID > 0)
                            bIDTypeCorrect = DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "AllowPortalURLLogin", "tdContacts", string.Concat("ContactID=", oPortalInfo.oLogInInfo.lContactID), false);
                        else if (oPortalInfo.oLogInInfo.lAddressID > 0)
                            bIDTypeCorrect = DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "AllowPortalURLLogin", "tdAddresses", string.Concat("AddressID=", oPortalInfo.oLogInInfo.lAddressID), false);
                        else
                            bIDTypeCorrect = false;
                        break;
                    case 2:
                        break;
                }

                // An invalid cross-portal hash login is logged out, leaving the URL login below as
                // the remaining way in.
                if (!bIDTypeCorrect)
                    LogInFunctions.gbLogout(oPortalInfo);
            }
            // The URL login runs last and does nothing when one of the earlier steps already
            // logged the user in.
            mbLoginByLoginParameter(oPortalInfo);

            // The returned PortalInfo is the input for glGetPage and gbExecuteCommand.
            return oPortalInfo;
        }

        /// <summary>
        /// Logs in from the encrypted LIP query parameter and returns true only on a successful
        /// login. Each rejection adds a translated message to the session's error list; only
        /// undecryptable parameters are recorded as failures for the per-address lockout.
        /// </summary>
        private static bool mbLoginByLoginParameter(PortalInfo oPortalInfo)
        {
            if (!oPortalInfo.oLogInInfo.bLoggedIn)
            {
                // Nothing happens when the user is already logged in or no LIP value is present.
                string sLoginParams = oPortalInfo.oRequest.QueryString["LIP"];
                if (!string.IsNullOrWhiteSpace(sLoginParams))
                {
                    // The lockout is keyed by the first 15 characters of the remote address,
                    // matching how failures are recorded below.
                    string sIP = StringFunctions.Left(oPortalInfo.oRequest.ServerVariables["REMOTE_ADDR"], 15);
                    
                    // prüfen, ob zu viele Fehlversuche von der Adresse ausgeführt wurden
                    FastRecordset oFailDate = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "FailDate", "tdWPLoginParameterFails", "FailDate > " + DateTime.Now.AddMinutes(-16).gs2Sql(true) + " AND RemoteIP=" + sIP.gs2Sql(), string.Empty, "FailDate DESC");
                    // Failures from this address in the last 16 minutes are read newest first.
                    // With 3, 4 or 5 of them, new attempts are blocked for 5, 10 or 15 minutes
                    // after the latest one. Example: 4 failures, the last 7 minutes ago, give a
                    // 10-minute window, so the request is rejected.
                    if (!oFailDate.EOF)
                    {
                        DateTime dLastChecked = oFailDate[0].dtValue;
                        int iMinutes = 0;
                        if (oFailDate.RecordCount < 3) iMinutes = 0;
                        else if (oFailDate.RecordCount == 3) iMinutes = 5;
                        else if (oFailDate.RecordCount == 4) iMinutes = 10;
                        else if (oFailDate.RecordCount == 5) iMinutes = 15;

                        // A blocked attempt returns without recording a further failure.
                        if (dLastChecked > DateTime.Now.AddMinutes(-iMinutes))
                        {
                            oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Anmeldung abgelehnt! Aufgrund zu viele Fehlversuche können Sie sich erst wieder in ein paar Minuten per URL-Parameter an diesem Portal anmelden.", oPortalInfo.sLanguage));
                            return false;
                        }
                    }
                    
                    // A value that fails to decrypt is treated like an empty one.
                    try
                    {
                        sLoginParams = Toolfunctions.gsDecryptURLLoginParams(sLoginParams);
                    }
                    catch (Exception)
                    {
                        sLoginParams = string.Empty;
                    }


                    // An empty or undecryptable value is stored as a failure with the next record
                    // ID and the current time, which feeds the lockout count above.
                    if (string.IsNullOrWhiteSpace(sLoginParams))
                    {
                        int lEntryID = RecordID.glGetNextRecordID(oPortalInfo.oClientInfo, "tdWPLoginParameterFails");
                        string sSQL = "INSERT INTO tdWPLoginParameterFails (EntryID, RemoteIP, FailDate) VALUES (" + lEntryID + "," + sIP.gs2Sql() + "," + DateTime.Now.gs2Sql(true) + ")";
                        DataMethods2.glDBExecute(oPortalInfo.oClientInfo, sSQL); // insert fail
                        return false; // no other login method and dont count other fails
                    }
                    
                    // Padding with nine separators guarantees indexes 0 to 8 exist even when the
                    // decrypted text has fewer fields; missing fields become "" and convert to 0.
                    string[] lParams = (sLoginParams + ";;;;;;;;;").Split(';');
                    // Field layout: 0 portal ID, 1 and 2 tick values, 3 login code, 4 address ID,
                    // 5 contact ID, 6 the value passed to the hash login, 7 user name, 8 password.
                    int lWebPortalID = DataTypeFunctions.glCInt(lParams[0]);
                    long lTicksCVal1 = DataTypeFunctions.glCLong(lParams[1]);
                    long lTicksCVal2 = DataTypeFunctions.glCLong(lParams[2]);
                    string sLoginCode = lParams[3];
                    int lAddressID = DataTypeFunctions.glCInt(lParams[4]);
                    int lContactID = DataTypeFunctions.glCInt(lParams[5]);
                    string sUsername = lParams[7];
                    string sPassword = lParams[8];
                    string sIPAddr = lParams[6];

                    bool bLoggedIn = false;
                    bool bProcess = true;
                    
                    // A link built for another portal is refused before any database lookups.
                    if (oPortalInfo.lPortalID != lWebPortalID)
                    {
                        bProcess = false;
                        oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "In diesem Portal ist ein Anmelden via URL-Parameter nicht erlaubt", oPortalInfo.sLanguage));
                    }
                                
                    if (bProcess)
                    {
                        // The contact takes precedence over the address; the referenced record
                        // must exist and not be marked InActive -1, and a link with neither ID is
                        // refused.
                        if(lContactID > 0)
                            bProcess = DataMethods.gbDBExists(oPortalInfo.oClientInfo, "1", "tdContacts", "InActive <> -1 AND ContactID=" + lContactID);
                        else if (lAddressID > 0)
                            bProcess = DataMethods.gbDBExists(oPortalInfo.oClientInfo, "1", "tdAddresses", "InActive <> -1 AND AddressID=" + lAddressID);
                        else
                            bProcess = false;

                        if (!bProcess)
                            oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Anmelden via URL-Parameter ist nicht möglich, da die Adresse bzw. Ansprechpartner nicht gefunden wurde.", oPortalInfo.sLanguage));
                    }                                

                    if (bProcess)
                    {
                        // The same 0/1/2 rule as the cross-portal check, applied to the portal
                        // named in the link.
                        int lLPAllowed = dorrador.Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "AllowPortalURLLogin", "tdWPPortals", string.Concat("PortalID=", lWebPortalID), 0);
                        switch (lLPAllowed)
                        {
                            case 0:
                                bProcess = false;
                                break;
                            case 1: // Check if adr/contact allows login vai url parameter
                                if (lContactID > 0)
                                    bProcess = DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "AllowPortalURLLogin", "tdContacts", string.Concat("ContactID=", lContactID), false);
                                else if (lAddressID > 0)
                                    bProcess = DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "AllowPortalURLLogin", "tdAddresses", string.Concat("AddressID=", lAddressID), false);
                                else
                                    bProcess = false;
                                break;
                            case 2: // All allowed
                                break;
                        }
                        if (!bProcess)
                            oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "In diesem Portal ist ein Anmelden via URL-Parameter nicht erlaubt oder der angegebene Ansprechpartner bzw. die angegebene Adresse hat keine Berechtigung dafür.", oPortalInfo.sLanguage));                        
                    }

                    // The link is valid while the current DateTime ticks are below field 2, so
                    // that field holds the expiry time in ticks.
                    if (bProcess && DateTime.Now.Ticks < lTicksCVal2)
                    {
                        // A code that differs from the fixed constant leaves bLoggedIn false and
                        // falls through to the generic failure message.
                        if (sLoginCode == "LOGIN_CODE_PLACEHOLDER")
                        {
                            // User name and password take precedence; this login accepts e-mail,
                            // user name or number and locks for 5 after 3 wrong tries.
                            if (!string.IsNullOrEmpty(sUsername) && !string.IsNullOrEmpty(sPassword))
                            {
                                LogInParams oParams = new LogInParams();
                                oParams.bAcceptEMail = true;
                                oParams.bAcceptUserName = true;
                                oParams.bAcceptNumber = true;
                                oParams.bCheckMaxLogins = true;
                                oParams.lNrMaxLoginTries = 3;
                                oParams.lMaxLoginsLockDuration = 5;
                                bLoggedIn = LogInFunctions.gbLogin(oPortalInfo, sUsername, sPassword, oParams);
                            }
                            else if (!string.IsNullOrEmpty(sIPAddr))
                            {
                                bLoggedIn = LogInFunctions.gbLoginBySysHash(oPortalInfo, lAddressID, lContactID, sIPAddr);
                            }
                        }

                        if (!bLoggedIn)
                            oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Anmelden via URL-Parameter fehlgeschlagen.", oPortalInfo.sLanguage));
                        else
                        {
                            // The only path that returns true.
                            return true;
                        }
                    }
                    else
                        oPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oPortalInfo.oClientInfo, "Anmelden via URL-Parameter ist nicht möglich, da der Link nicht mehr gültig ist.", oPortalInfo.sLanguage));
                }
            }
            return false;
        }

        /// <summary>
        /// Logs in from the per-portal cookie "wfPortalLoginInfos" plus portal ID. Its Info1 to
        /// Info4 subkeys decrypt to the user name, password, login element ID and keep-logged-in
        /// days. The login element's properties supply the login rules. Each later check logs the
        /// user out again on failure.
        /// </summary>
        private static bool mbLoginByCookies(PortalInfo oPortalInfo)
        {
            bool bRetVal = false;
            HttpCookie oPolicyCookie = oPortalInfo.oRequest.Cookies["wfPortalLoginInfos" + oPortalInfo.lPortalID.ToString()];
            // No cookie means no attempt and false.
            if (oPolicyCookie == null)
                return false;
            else
            {
                string sLoginInfo1 = ASPCMSFunctions.gsDecryptDirectCMSPassword(oPolicyCookie.Values["Info1"]);
                string sLoginInfo2 = ASPCMSFunctions.gsDecryptDirectCMSPassword(oPolicyCookie.Values["Info2"]);
                int lElementID = DataTypeFunctions.glCInt(ASPCMSFunctions.gsDecryptDirectCMSPassword(oPolicyCookie.Values["Info3"]));
                int lKeepLoggedInDays = DataTypeFunctions.glCInt(ASPCMSFunctions.gsDecryptDirectCMSPassword(oPolicyCookie.Values["Info4"]));
                // Credentials and a non-zero element ID are required, and the element must still
                // exist in tdWPElements.
                if (!string.IsNullOrEmpty(sLoginInfo1) && !string.IsNullOrEmpty(sLoginInfo2) && lElementID != 0 && DataMethods.gbDBExists(oPortalInfo.oClientInfo, "ElementID", "tdWPElements", "ElementID=" + lElementID))
                {
                    string sWhere = "ElementID = " + lElementID.ToString() + " AND PropertyName IN (UserLogin, AcceptEMail, AcceptNumber, AcceptUserName, ChangeLanguage, AllowedLanguages, PwdExipreDays, InactiveCustomerGroups, AllowedCustomerGroups, PermissionGroup, DrawStayLoggedInCHK)";
                    // All properties of the login element are read and matched by name in the loop
                    // below; unknown names are ignored.
                    Recordset oRs = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "PropertyName, PropertyValue", "tdWPElementProperties", "ElementID=" + lElementID.ToString(), "", "");
                    if (!oRs.EOF)
                    {
                        LogInParams oParams = new LogInParams();
                        bool bChangeLanguage = false;
                        bool bLoginAllowed = false;
                        int lPasswordAge = 0;
                        int lPermissionGroup = 0;
                        string sAllowedLanguages = string.Empty;
                        string sAllowedCustomerGroupsID = string.Empty;
                        string sInactiveCustomerGroupsID = string.Empty;
                        
                        // Properties not present keep their defaults: false flags, 0 for numbers
                        // and "" for group lists.
                        while (!oRs.EOF)
                        {
                            switch (oRs[0].sValue)
                            {
                                case "UserLogin":
                                    oParams.bUserLogin = DataTypeFunctions.gbCBool(oRs[1].sValue);
                                    break;
                                case "AcceptEMail":
                                    oParams.bAcceptEMail = DataTypeFunctions.gbCBool(oRs[1].sValue);
                                    break;
                                case "AcceptNumber":
                                    oParams.bAcceptNumber = DataTypeFunctions.gbCBool(oRs[1].sValue);
                                    break;
                                case "AcceptUserName":
                                    oParams.bAcceptUserName = DataTypeFunctions.gbCBool(oRs[1].sValue);
                                    break;
                                case "ChangeLanguage":
                                    bChangeLanguage = DataTypeFunctions.gbCBool(oRs[1].sValue);
                                    break;
                                case "AllowedLanguages":
                                    sAllowedLanguages = oRs[1].sValue;
                                    break;
                                case "PwdExipreDays":
                                    lPasswordAge = oRs[1].lValue;
                                    break;
                                case "InactiveCustomerGroups":
                                    sInactiveCustomerGroupsID = oRs[1].sValue;
                                    break;
                                case "AllowedCustomerGroups":
                                    sAllowedCustomerGroupsID = oRs[1].sValue;
                                    break;
                                case "PermissionGroup":
                                    lPermissionGroup = oRs[1].lValue;
                                    break;
                                case "DrawStayLoggedInCHK":
                                    // DrawStayLoggedInCHK doubles as the permission for cookie
                                    // logins: false refuses them.
                                    bLoginAllowed = DataTypeFunctions.gbCBool(oRs[1].sValue);
                                    break;
                            }
                            oRs.MoveNext();
                        }
                        oRs.Close();

                        // Returns before any login attempt when the element does not offer the
                        // stay-logged-in option.
                        if (!bLoginAllowed)
                            return false;

                        // Logs in with the decrypted credentials and the accept rules taken from
                        // the element.
                        bRetVal = LogInFunctions.gbLogin(oPortalInfo, sLoginInfo1, sLoginInfo2, oParams);
                        
                        if (bRetVal)
                        {
                            // The contact or address language is applied only after a successful
                            // login.
                            if (bChangeLanguage)
                                mbChangeLanguage(oPortalInfo, sAllowedLanguages);
                        }

                        if (bRetVal)
                        {
                            // A positive PwdExipreDays value logs out users whose password age
                            // exceeds it.
                            if (lPasswordAge > 0)
                            {
                                int lCurrentPWDAge = LogInFunctions.glGetPasswordAge(oPortalInfo);
                                if (lCurrentPWDAge > lPasswordAge)
                                {
                                    LogInFunctions.gbLogout(oPortalInfo);
                                    bRetVal = false;
                                }
                            }
                        }

                        // Group lists are ";"-separated; wrapping both sides in ";" makes the
                        // match exact. Example: ";A;B;" contains ";B;" for group B but not for
                        // group "A2". A customer in an inactive group is logged out, and users
                        // without a customer ID skip both group checks.
                        if (bRetVal && !string.IsNullOrEmpty(sInactiveCustomerGroupsID) && oPortalInfo.oLogInInfo.lCustomerID != 0)
                        {
                            string CustomerGroup = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "CustomerGroup", "tdCustomers", "CustomerID=" + oPortalInfo.oLogInInfo.lCustomerID, "");
                            if (StringFunctions.InStr(-1, ";" + sInactiveCustomerGroupsID + ";", ";" + CustomerGroup + ";", true) > 0)
                            {
                                LogInFunctions.gbLogout(oPortalInfo);
                                bRetVal = false;
                            }
                        }
                        
                        if (bRetVal && !string.IsNullOrEmpty(sAllowedCustomerGroupsID) && oPortalInfo.oLogInInfo.lCustomerID != 0)
                        {
                            string CustomerGroup = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "CustomerGroup", "tdCustomers", "CustomerID=" + oPortalInfo.oLogInInfo.lCustomerID, "");
                            // With an allowed list set, a customer whose group is not listed is
                            // logged out.
                            if (StringFunctions.InStr(-1, ";" + sAllowedCustomerGroupsID + ";", ";" + CustomerGroup + ";", true) < 1)
                            {
                                LogInFunctions.gbLogout(oPortalInfo);
                                bRetVal = false;
                            }
                        }

                        if (bRetVal && lPermissionGroup != 0)
                        {
                            // The element's single permission group must be one of the user's
                            // ";"-separated permission groups.
                            var sSelGroups = ";" + lPermissionGroup.ToString() + ";";
                            var sAvailGroups = ";" + oPortalInfo.oLogInInfo.sPermissionGroups + ";";
                            if (StringFunctions.InStr(-1, sAvailGroups, sSelGroups, true) < 1)
                            {
                                LogInFunctions.gbLogout(oPortalInfo);
                                bRetVal = false;
                            }
                        }

                        // Each successful cookie login extends the cookie by the keep-logged-in
                        // days from now, which needs a Response.
                        if (bRetVal && lKeepLoggedInDays > 0 && oPortalInfo.oResponse != null)
                        {
                            oPolicyCookie.Expires = System.DateTime.Now.AddDays(lKeepLoggedInDays);
                            oPortalInfo.oResponse.SetCookie(oPolicyCookie);
                        }
                    }
                }
                // True only when the login and every later check succeeded.
                return bRetVal;
            }
        }

        /// <summary>
        /// Switches the portal language to the logged-in person's own language. The contact's
        /// language takes precedence over the address's; nothing changes when neither has one.
        /// </summary>
        private static void mbChangeLanguage(PortalInfo oPortalInfo, string sAllowedLanguages)
        {
            int lContactID = oPortalInfo.oLogInInfo.lContactID;
            int lAddressID = oPortalInfo.oLogInInfo.lAddressID;
            string sLanguage = "";

            bool bChangeLanguage = false;
            if (lContactID != 0)
                sLanguage = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "Language", "tdContacts", "ContactID=" + lContactID, "");
            
            if (string.IsNullOrEmpty(sLanguage))
                sLanguage = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "Language", "tdAddresses", "AddressID=" + lAddressID, "");

            if (string.IsNullOrEmpty(sLanguage))
                return;

            // The language only changes when it differs from the current one and the allowed list
            // is empty or contains it as a ";"-separated entry.
            if (sLanguage != oPortalInfo.sLanguage)
            {
                if (string.IsNullOrEmpty(sAllowedLanguages))
                    bChangeLanguage = true;
                else if (StringFunctions.InStr(-1, ";" + sAllowedLanguages + ";", ";" + sLanguage + ";", false) != 0)
                    bChangeLanguage = true;
            }

            if (bChangeLanguage)
            {
                oPortalInfo.SetLanguage(sLanguage);
                // Stores the new language in the web portal params as SetLanguage, next to
                // applying it to the PortalInfo.
                Toolfunctions.gbSetWebPortalParam(oPortalInfo, "SetLanguage", sLanguage);
            }
        }

       
        //'==============================================================
        //' <summary>M:gsGetPortalName
        //' Gets the Portal Name from the current HTTP Request
        //' </summary> 
        //' <param name="Request"></param>
        //' <returns> 
        //'          </returns>
        //' <remarks>
        //' </remarks>
        //'==============================================================
        public static string gsGetPortalName(HttpRequest Request)
        {
            // The portal name is the part of Key before the first "/". Example: "myshop/products"
            // finds "/" at 7 and returns "myshop"; a key without "/" returns "", and a leading "/"
            // also returns "".
            string sPortalName = Request.QueryString["Key"];
            if (String.IsNullOrEmpty(sPortalName)) return "";
            System.Int32 lPos = StringFunctions.InStr(-1, sPortalName, "/");
            if (lPos == 0) return "";
            sPortalName = StringFunctions.Left(sPortalName, lPos - 1);
            return sPortalName;
        }

        //'==============================================================
        //' <summary>M:glGetPage
        //' Search the CGI syntax and gets the target Page ID 
        //' </summary> 
        //' <param name="oPortalInfo"></param>
        //' <param name="Request"></param>
        //' <returns> 
        //'          </returns>
        //' <remarks>
        //' </remarks>
        //'==============================================================
        public static int glGetPage(PortalInfo oPortalInfo, HttpRequest Request)
        {
            // Picks the page in this order: the forced password change page, lTargetPage, a PageID
            // parameter of this portal, the page resolved from Key, the start page when there is
            // no Key, the not-found page, and finally the start page. The result may then be
            // replaced by a GetPage event handler and by mlCheckPageDetailAllowed.
            int nRetVal = 0;
            string sKey = null;


            // Check for Password Changed Page
            if (oPortalInfo.bPasswordSetByUserRequired && oPortalInfo.oLogInInfo.bLoggedIn && oPortalInfo.lPasswordChangePageID > 0)
            {
                // Account type 1000 goes with the address ID and 1050 with the contact ID; the
                // contact is used when one is set.
                int lCATyp = 1000;
                int lCAID = oPortalInfo.oLogInInfo.lAddressID;
                if (oPortalInfo.oLogInInfo.lContactID != 0)
                {
                    lCATyp = 1050;
                    lCAID = oPortalInfo.oLogInInfo.lContactID;
                }
                // A user whose password row is not flagged as set by the user is sent to the
                // password change page, including when no row exists.
                if (!DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "IsPasswordSetByUser", "tdCMSUsersPassword", "CMSAccount=" + lCAID + " AND CMSAccountType=" + lCATyp, false, wfEnumDataSources.wfDataSourceGlobal))
                {
                    nRetVal = oPortalInfo.lPasswordChangePageID;
                }
            }

            if (nRetVal == 0 && oPortalInfo.lTargetPage != 0) 
                nRetVal = oPortalInfo.lTargetPage;

            if (nRetVal == 0)
            {

                // A non-numeric or missing PageID gives 0.
                nRetVal = DataTypeFunctions.glCInt(Request.QueryString["PageID"]);

                // check for PageID is in current portal
                if (nRetVal > 0)
                {
                    // A PageID of another portal is discarded, so Key resolution takes over.
                    if (!DataMethods.gbDBExists(oPortalInfo.oClientInfo, "PageID", "tdWPPages", "PageID=" + nRetVal + " AND PortalID=" + oPortalInfo.lPortalID))
                        nRetVal = 0;
                }

                if (nRetVal == 0)
                {
                    sKey = Request.QueryString["Key"];
                    if (!String.IsNullOrEmpty(sKey))
                    {
                        string sLanguage = "";
                        bool bBadName = false;
                        bool bPageNotFound = false;
                        bool bPermissionError = false;

                        // The call name lookup can also set the page ID, the language and the
                        // not-found and permission flags through its ref arguments.
                        string sPageCallName = PageFunctions.gsGetPageCallName(oPortalInfo, sKey, ref bBadName, ref nRetVal, ref sLanguage, ref bPageNotFound, ref bPermissionError);
                        // Payment notifications are handled here instead of rendering a page. The
                        // session posted as KeepClientID is restored, the login IDs are taken from
                        // the form, and the posted command is executed. 0 is returned in both the
                        // failure and success case.
                        if (sPageCallName == "wfIPaymentNormalModeExecuteTriggerPage")
                        {
                            //' Restore client to get session connection,
                            //' Get the important call parameters, switch to the new connection and execute the hidden command
                            string sRestoredClientID = oPortalInfo.oRequest.Form["KeepClientID"];
                            ClientInfo oRestoredClientInfo = ClientLogin.goGetClientInfo(sRestoredClientID, oPortalInfo.oClientInfo.sAppName);
                            if (oRestoredClientInfo == null)
                            {
                                oPortalInfo.oClientInfo.LogSysEvent("wfAspWPPortal - MainFunctions - glGetPage - oRestoredClientInfo is null! abort execute ipayment");
                                return 0;
                            }

                            oPortalInfo.oLogInInfo.lAddressID = DataTypeFunctions.glCInt(oPortalInfo.oRequest.Form["lAddressID"]);
                            oPortalInfo.oLogInInfo.lContactID = DataTypeFunctions.glCInt(oPortalInfo.oRequest.Form["lContactID"]);
                            oPortalInfo.oLogInInfo.lCustomerID = DataTypeFunctions.glCInt(oPortalInfo.oRequest.Form["lCustomerID"]);
                            oPortalInfo.oLogInInfo.lProspectID = DataTypeFunctions.glCInt(oPortalInfo.oRequest.Form["lProspectID"]);
                            oPortalInfo.oLogInInfo.lSupplierID = DataTypeFunctions.glCInt(oPortalInfo.oRequest.Form["lSupplierID"]);
                            oPortalInfo.oLogInInfo.lRepresentativeID = DataTypeFunctions.glCInt(oPortalInfo.oRequest.Form["lRepresentativeID"]);
                            oPortalInfo.oLogInInfo.lEmployeeID = DataTypeFunctions.glCInt(oPortalInfo.oRequest.Form["lEmployeeID"]);
                            // The posted login flag counts as logged in only when it is "-1".
                            oPortalInfo.oLogInInfo.bLoggedIn = DataTypeFunctions.glCInt(oPortalInfo.oRequest.Form["bLoggedIn"]) == -1;
                            // From here on the PortalInfo works on the restored session instead of
                            // the one of the current request.
                            oPortalInfo.oClientInfo = oRestoredClientInfo;
                            
                            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "URLType",  "Notify");
                            // The cart ID from the form is handed to the command through the web
                            // portal params before gbExecuteCommand reads the command.
                            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CartID", Request.Form["CartID"]);
                            gbExecuteCommand(oPortalInfo);
                            return 0;
                        }
                    
                        // The page is resolved by call name only when the lookup above has not
                        // already set an ID.
                        if (nRetVal == 0)
                            nRetVal = PageFunctions.glGetPage(oPortalInfo, sPageCallName, ref sLanguage);
                            
                        // With a permission error on a found page, a not-found flag switches to
                        // the FallbackPage setting and also sets a redirect link.
                        if (bPermissionError && nRetVal > 0)
                        {
                            if (bPageNotFound)
                            {
                                nRetVal = Toolfunctions.glGetPageSetting(oPortalInfo, nRetVal, "FallbackPage");
                                if (nRetVal > 0)
                                    oPortalInfo.sRedirectLink = Links.gsGetPageLink(oPortalInfo, nRetVal);
                            }
                            else
                            {
                                // Check for Bad Detail Page Hit
                                // Hint: Detail Pages oBu gets part of the key Call
                                int lLogValueID = Toolfunctions.glGetPageSetting(oPortalInfo, nRetVal, "LogValueID");
                                // Without a log value ID, the page's BadDetailCallAction decides
                                // between a 404 with the error page and a permanent redirect to
                                // the page's own link.
                                int lBadDetailCallAction = Toolfunctions.glGetPageSetting(oPortalInfo, nRetVal, "BadDetailCallAction");
                                if (lLogValueID == 0 && lBadDetailCallAction > 0)
                                {
                                    if (lBadDetailCallAction == (int)wfBadDetailPageHit.wfBDPHNotFoundPage)
                                    {
                                        if (oPortalInfo.lErrorPageNotFoundID > 0)
                                        {
                                            // The 404 status is only set when the portal has a
                                            // not-found page to show.
                                            oPortalInfo.oResponse.TrySkipIisCustomErrors = true;
                                            oPortalInfo.oResponse.Status = "404 Not Found";
                                            oPortalInfo.oResponse.StatusCode = 404;
                                            nRetVal = oPortalInfo.lErrorPageNotFoundID;
                                        }
                                    }
                                    else
                                    {
                                        oPortalInfo.oResponse.RedirectPermanent(Links.gsGetPageLink(oPortalInfo, nRetVal));
                                    }
                                }
                            }
                        }

                        // A language encoded in the key is applied to the PortalInfo.
                        if (!string.IsNullOrEmpty(sLanguage)) 
                            oPortalInfo.SetLanguage(sLanguage);
                    }
                }
            }

            // The search value is cut from the raw URL after the first "search=" rather than taken
            // from QueryString, then URL-decoded and ended at the first "&".
            string sSearchValue = Request.QueryString["search"];
            if (!string.IsNullOrEmpty(sSearchValue))
            {
                sSearchValue = Request.RawUrl.Substring(Convert.ToInt32(Request.RawUrl.IndexOf("search=") + 7));
                sSearchValue = HttpUtility.UrlDecode(sSearchValue);
                sSearchValue = sSearchValue.Split('&')[0];
                // IgnoreProductSearchGetParam "-1" suppresses the search for one request and is
                // reset to "0".
                if (Toolfunctions.glGetWebPortalParam(oPortalInfo, "IgnoreProductSearchGetParam") == -1)
                    Toolfunctions.gbSetWebPortalParam(oPortalInfo, "IgnoreProductSearchGetParam", "0");
                else
                {
                    int lSearchGetParamUsage = dorrador.Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "SearchGetParamUsage", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID, 0, wfEnumDataSources.wfDataSourceGlobal);
                    // A SearchGetParamUsage of -1 ignores the parameter; other values are stored
                    // as the catalog type along with the string and the combination method.
                    if (lSearchGetParamUsage > -1)
                    {
                        Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchString", sSearchValue);
                        Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchMethodeType", dorrador.Sys.Data.DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "SearchValueCombination", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID, 0, wfEnumDataSources.wfDataSourceGlobal));
                        Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchCatalogType", lSearchGetParamUsage);
                        int lCurrentCatalogID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "CurrentCatalogID");
                        // Without a current catalog, -1 is stored as the catalog reset value.
                        if (lCurrentCatalogID == 0)
                            lCurrentCatalogID = -1;
                        Toolfunctions.gbSetWebPortalParam(oPortalInfo, "CurrentProductSearchCatalogReset", lCurrentCatalogID);
                    }
                }
            }

            // The start page is only the default when no Key was given; a Key that resolved to
            // nothing falls through to the not-found page.
            if (nRetVal == 0 && string.IsNullOrEmpty(sKey))
                nRetVal = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "StartPage", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID, 0, wfEnumDataSources.wfDataSourceGlobal);
            

            if (nRetVal == 0)
            {
                // The not-found page gets a 404 status, but only when a Response is present.
                nRetVal = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "ErrorPageNotFound", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID, 0, wfEnumDataSources.wfDataSourceGlobal);
                if (nRetVal > 0)
                {
                    if (oPortalInfo.oResponse != null)
                    {
                        oPortalInfo.oResponse.TrySkipIisCustomErrors = true;
                        oPortalInfo.oResponse.Status = "404 Not Found";
                        oPortalInfo.oResponse.StatusCode = 404;
                    }
                }
            }

            // Last fallback when the portal has no not-found page configured.
            if (nRetVal == 0)
                nRetVal = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "StartPage", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID, 0, wfEnumDataSources.wfDataSourceGlobal);


            // The after-event handler for GetPage may change the PageID property, and the changed
            // value is taken as the result.
            DynamicObject oDOBefore = new DynamicObject();
            oDOBefore.set_Prop("PortalInfo", oPortalInfo);
            oDOBefore.set_Prop("PageID", nRetVal);
            Sys.Main.SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "WebPortal", "GetPage", "", oDOBefore);

            nRetVal = oDOBefore.get_lProp("PageID", 0);

            // The page call is logged with the ID after the event handler, before the detail
            // check.
            LogFunctions.gbLogPageCall(oPortalInfo, nRetVal);
            LogFunctions.gbLogGoogleSearch(oPortalInfo, Request);

            // Raise SysPageAction Event
            if (oPortalInfo.oClientInfo.oSessionCache.gbExistsValue("WebPortal", "PageParams", "SysPageAction"))
            {
                // A SysPageAction stored in the session cache raises a PageAction before-event
                // carrying the action and the current page ID.
                string sSysPageAction = oPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "PageParams", "SysPageAction", "");
                DynamicObject oDOEvent = new DynamicObject();
                oDOEvent.set_Prop("PortalInfo", oPortalInfo);
                oDOEvent.set_Prop("PageAction", sSysPageAction);
                oDOEvent.set_Prop("PageID", nRetVal);
                Sys.Main.SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "PageAction", sSysPageAction, oDOEvent);
            }                        

            // The detail check runs last and may replace the page with a fallback.
            nRetVal = mlCheckPageDetailAllowed(oPortalInfo, nRetVal);


            LogFunctions.gbLogProductCall(oPortalInfo, nRetVal, 0, 0, 0, 0);
            return nRetVal;
        }

        /// <summary>
        /// Pages linked to a log value with an AllowedByLoginSQL and a non-zero
        /// DetailNotAllowedPageID are only shown when that SQL, after web portal param replacement,
        /// returns a row; all other pages pass unchanged.
        /// </summary>
        private static int mlCheckPageDetailAllowed(PortalInfo oPortalInfo, int lPageID)
        {
            // The page settings are read through the cached recordset call.
            FastRecordset oFRS = DataMethods.gfrsGetFastRecordsetCache(oPortalInfo.oClientInfo, "P.DetailNotAllowedPageID, LV.AllowedByLoginSQL","tdWPPages P INNER JOIN tdWPLogValues LV ON LV.LogValueID=P.LogValueID", "P.PageID=" + lPageID.ToString() + " AND LV.AllowedByLoginSQL IS NOT NULL AND NOT (P.DetailNotAllowedPageID IS NULL OR P.DetailNotAllowedPageID = 0)", "", "");
            if (oFRS.EOF)
                return lPageID;

            string sSQL = oFRS[1].sValue;
            sSQL = dorrador.FrontendApp.WebPortal.Base.Toolfunctions.gsReplaceWPParams(oPortalInfo, sSQL);
            if (!DataMethods.gbDBExists(oPortalInfo.oClientInfo, "1", "", sSQL))
            {
                // Fallbacks are tried in order: the configured page, the not-found page with a 404
                // status, the permission page, the start page. Each one is skipped when it equals
                // the current page, so a page can never fall back to itself. When all are equal,
                // the page is kept.
                if (lPageID != oFRS[0].lValue)
                    return oFRS[0].lValue;
                else if (lPageID != oPortalInfo.lErrorPageNotFoundID)
                {
                    oPortalInfo.oResponse.TrySkipIisCustomErrors = true;
                    oPortalInfo.oResponse.Status = "404 Not Found";
                    oPortalInfo.oResponse.StatusCode = 404;
                    return oPortalInfo.lErrorPageNotFoundID;
                }
                else if (lPageID != oPortalInfo.lErrorPagePermission)
                    return oPortalInfo.lErrorPagePermission;
                else if (lPageID != oPortalInfo.lStartPageID)
                    return oPortalInfo.lStartPageID;
            }            
            return lPageID;
        }

        //'==============================================================
        //' <summary>M:gbExecuteCommand
        //' Execute the hidden command on a page if command with element id
        //' specified
        //' </summary> 
        //' <param name="oPortalInfo"></param>
        //' <returns> 
        //'          </returns>
        //' <remarks>
        //' </remarks>
        //'==============================================================
        public static bool gbExecuteCommand(PortalInfo oPortalInfo)
        {
            // Returns false for a missing PortalInfo or Request, an element ID of 0 or an unknown
            // element. Returns true when there is no command, when a robot command is ignored, or
            // once the element was looked up, even if creating it failed.
            string wfWebPortalCmd;
            int lElementId = 0;

            if (oPortalInfo == null)
                return false;
            else if (oPortalInfo.oRequest == null)
                return false;
            else
            {
                // The posted txtWebPortalCmd field takes precedence over the WebPortalCmd query
                // parameter.
                wfWebPortalCmd = oPortalInfo.oRequest.Form["txtWebPortalCmd"];
                if (string.IsNullOrEmpty(wfWebPortalCmd)) wfWebPortalCmd = oPortalInfo.oRequest.QueryString["WebPortalCmd"];
                if (String.IsNullOrEmpty(wfWebPortalCmd)) return true;

                // A value without "," is the element ID itself; otherwise the ID comes from the
                // name of a submit field.
                if (StringFunctions.InStr(-1, wfWebPortalCmd, ",", true) == 0)
                    lElementId = DataTypeFunctions.glCInt(wfWebPortalCmd);
                else
                {
                    string sKey;
                    // SUBMIT BUTTON universal mode
                    for (System.Int32 i = 0; i <= oPortalInfo.oRequest.Form.Count - 1; i++)
                    {
                        // The first form key starting with "submitwebportalcmd_" in any case wins.
                        // Example: "SubmitWebPortalCmd_42" is lower-cased, and Mid from position
                        // 20 yields "42".
                        sKey = StringFunctions.LCase(oPortalInfo.oRequest.Form.Keys[i]);
                        if (StringFunctions.Left(sKey, 19) == "submitwebportalcmd_")
                        {
                            wfWebPortalCmd = StringFunctions.Mid(sKey, 20);
                            lElementId = DataTypeFunctions.glCInt(wfWebPortalCmd);
                            break;
                        }
                    }
                }
                
                // Restrictions
                if (lElementId == 0) return false;

                // Column indexes used below: name, business component, task, element type, page
                // ID, robot permission.
                FastRecordset oRS = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "e.ElementName,et.BusinessComponent,et.BusinessTaskFullName,e.ElementType, e.PageID, et.AllowRobotCommands", "tdWPElements e INNER JOIN tdWPElementTypes et ON e.ElementType=et.TypeID", "e.ElementID=" + lElementId, "", "", wfEnumDataSources.wfDataSourceGlobal);
                if (oRS.EOF) return false;
                
                // robot command?
                if (oPortalInfo.lRobotKey != 0)
                {
                    if (!oRS[5].bValue) return true; // ignore command
                }

                // Create WPPage Object
                WPPage oPage = new WPPage();
                // The element is initialized with a page object for the element's own page, not
                // the requested page.
                oPage.bInit(oPortalInfo, oRS[4].lValue);

                // Get Element Info
                string sElementName = oRS[0].sValue;
                string sBusinessComponent = oRS[1].sValue;
                string sBusinessTask = oRS[2].sValue;
                int lElementType = oRS[3].lValue;


                // Before Event
                DynamicObject oDOBefore = new DynamicObject();
                oDOBefore.set_Prop("PortalInfo", oPortalInfo);
                oDOBefore.set_Prop("ElementID", lElementId);
                oDOBefore.set_Prop("ElementType", lElementType);
                oDOBefore.set_Prop("ElementName", sElementName);
                oDOBefore.set_Prop("BusinessComponent", sBusinessComponent);
                oDOBefore.set_Prop("BusinessTask", sBusinessTask);
                // A before-event handler can take over the command by setting Executed to true,
                // which skips the built-in element.
                Sys.Main.SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "Webportal", "ExecuteElementCmd", lElementId.ToString(), oDOBefore);

                bool bCommandExecuted = oDOBefore.get_bProp("Executed", false);
                if (!bCommandExecuted)
                {
                    // Create WPElement Object
                    WPElement oElement = null;
                    try
                    {
                        // The element type names the component and task that CreateObject
                        // instantiates; a failure is logged and the element is not run.
                        oElement = (WPElement)BasicFunctions.CreateObject(sBusinessComponent, sBusinessTask);
                    }
                    catch
                    {
                        oPortalInfo.oClientInfo.LogSysEvent("Error creating WPElement:" + sBusinessTask);                        
                    }
                    if (oElement != null)
                    {
                        // Init WPElement Object and execute command
                        oElement.bInit(oPortalInfo, oPage, lElementId, sElementName, lElementType);
                        oElement.bExecuteCmd();
                    }
                }
                // The after-event is raised whether or not the command ran.
                Sys.Main.SysEvents.gbRaiseAfterEventObject(oPortalInfo.oClientInfo, "Webportal", "ExecuteElementCmd", lElementId.ToString(), oDOBefore);

                // Errors collected during the command are kept in WPElementExecuteErrorText for
                // later requests or pages to show.
                string sErrText = oPortalInfo.oClientInfo.oErrors.sErrText();
                if (!string.IsNullOrEmpty(sErrText))
                    ClientValues.gbSetClientValue(oPortalInfo.oClientInfo, "WPElementExecuteErrorText", sErrText);

                return true;
            }
        }

        /// <summary>SameSite of the session cookies (own method: Mono's System.Web lacks SameSiteMode, so only a portal that sets it needs it).</summary>
        private static void mSetSameSite(HttpResponse Response, string sPortal, string sSameSiteMode)
        {
            // The mode is parsed by enum name with case-sensitive matching; an unknown name throws
            // to the caller's catch.
            var eMode = (SameSiteMode)Enum.Parse(typeof(SameSiteMode), sSameSiteMode);
            Response.Cookies["ClientID"].SameSite = eMode;
            // Secure is set together with SameSite on both session cookies.
            Response.Cookies["ClientID"].Secure = true;
            Response.Cookies["ClientID_" + sPortal].SameSite = eMode;
            Response.Cookies["ClientID_" + sPortal].Secure = true;
        }

        /// <summary>
        /// Returns true when a session of the old portal must not be reused for the new one: either
        /// portal is missing, or they differ in database or division. Otherwise the session is
        /// retagged with the new portal's name and ID.
        /// </summary>
        private static bool mbPortalsDiff(ClientInfo oClientInfo, string sOldPortal, string sNewPortal)
        {
            // Database, division and portal ID are read from global data for the old portal, then
            // the same for the new one.
            FastRecordset oRS = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "DatabaseName,DivisionNr,PortalID", "tdWebPortals", "PortalName=" + sOldPortal.gsStr2Sql(), "", "", wfEnumDataSources.wfDataSourceGlobal);
            if (oRS.EOF) 
                return true;

            string sDatabase = oRS[0].sValue;
            int iDivision = oRS[1].lValue;
            int lPortalID = oRS[2].lValue;
            oRS.Close();


            oRS = dorrador.Sys.Data.DataMethods.gfrsGetFastRecordset(oClientInfo, "DatabaseName,DivisionNr,PortalID", "tdWebPortals", "PortalName=" + sNewPortal.gsStr2Sql(), "", "", wfEnumDataSources.wfDataSourceGlobal);
            if (oRS.EOF)
                return true;

            string sNewDatabase = oRS[0].sValue;
            int sNewDivision = oRS[1].lValue;
            int lNewPortalID = oRS[2].lValue;
            oRS.Close();


            // Database names are compared with exact, case-sensitive string equality.
            if (sNewDatabase != sDatabase)
                return true;
            else if (sNewDivision != iDivision)
                return true;
            else
            {
                // generic/different cookies same database
                ClientValues.gbSetClientValue(oClientInfo, "WP_PortalName", sNewPortal);
                ClientValues.gbSetClientValue(oClientInfo, "WP_PortalID", lNewPortalID);
                return false;
            }
        }


    }
}
