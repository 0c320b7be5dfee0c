/*
 * Tracks web portal visits in the tdWPLog tables. glMainLog finds or creates the visit row for the
 * current client and IP, or marks the request as a robot. gbLogPageCall adds one tdWPLogPos row
 * per page view and chains it to the previous one. gbLogGoogleSearch attaches search, UTM and
 * marketing-key data to that page view, and gbSetAddress ties a visit to a CRM address. PortalInfo
 * carries lLogID and lLogPosID between these calls, so the order glMainLog, gbLogPageCall,
 * gbLogGoogleSearch matters, and each step returns early while its id is 0; gbUpdateHostName and
 * gbLogProductCall need neither id.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;
using System.Web;
using dorrador.TalsaLor.CRM.Marketing;
using System.Net;

namespace dorrador.FrontendApp.WebPortal.Main
{
    /// <summary>
    /// Summary description for LogFunctions.
    /// </summary>
    public class LogFunctions
    {
        /// <summary>
        /// **** alt... Log-Eintrag...
        /// aber immer noch notwendig, weil Wizard BDR seine eigene Protokoll-Tabelle hat!
        /// </summary>
        /// <param name="oPortalInfo"></param>
        /// <param name="Request"></param>
        /// <returns></returns>
        /// 
        public static int glMainLog(PortalInfo oPortalInfo, HttpRequest Request)
        {
            const string sMethod = "WebPortal.LogFunctions.glMainLog()";
            int lLogID;
            string sSQL;
            // With UseLogging off, no visit row is created: this branch only classifies robots and
            // returns 0 on every path, so oPortalInfo.lLogID is not set here.
            bool bUseLogging = DataMethods.gbGetDBValue(oPortalInfo.oClientInfo, "UseLogging", "tdWPPortals", "PortalID=" + oPortalInfo.lPortalID.ToString());
            string sRemoteIP, sUserAgent, sReferer;
            if (!bUseLogging)
            {
                sUserAgent = StringFunctions.Left(Request.ServerVariables["HTTP_User_Agent"], 255);
                // The bot/crawler substring test runs unless the general property
                // WebportalNoRobotPlaceholders is true. A hit sets lRobotKey to -1 without any
                // table lookup. The spider test used in the logging branch is not applied in this
                // branch.
                if (!GeneralProperties.gbGetGeneralProperty(oPortalInfo.oClientInfo, "WebportalNoRobotPlaceholders", false))
                {
                    if (StringFunctions.InStr(-1, sUserAgent, "bot", false) > 0 || StringFunctions.InStr(-1, sUserAgent, "crawler", false) > 0)
                    {
                        oPortalInfo.lRobotKey = -1;
                        return 0;
                    }
                }
                // An exact user-agent match in tdCMSRobots supplies the robot key and its block
                // flag; with no match, both PortalInfo fields stay unchanged.
                FastRecordset oRS = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "RobotKey,BlockRobot", "tdCMSRobots", "RobotUserAgent=" + DataTools.gsStr2Sql(sUserAgent));
                if (!oRS.EOF)
                {
                    oPortalInfo.lRobotKey = oRS[0].lValue;
                    oPortalInfo.bBlockedRobot = oRS[1].bValue;
                }
                return 0;
            }

            sRemoteIP = StringFunctions.Left(Request.ServerVariables["REMOTE_ADDR"], 15);
            // An existing row with this client ID and IP is reused as it is. The robot checks, the
            // 30-minute reuse and the insert below only run when no such row exists.
            lLogID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "LogID", "tdWPLog", "ClientID=" + DataTools.gsStr2Sql(oPortalInfo.sLogClientID) + " AND RemoteIP=" + DataTools.gsStr2Sql(sRemoteIP));
            if (lLogID == 0)
            {
                sUserAgent = StringFunctions.Left(Request.ServerVariables["HTTP_User_Agent"], 255);
                if (!GeneralProperties.gbGetGeneralProperty(oPortalInfo.oClientInfo, "WebportalNoRobotPlaceholders", false))
                {
                    if (StringFunctions.InStr(-1, sUserAgent, "bot", false) > 0 || StringFunctions.InStr(-1, sUserAgent, "crawler", false) > 0)
                    {
                        oPortalInfo.lRobotKey = -1;
                        return 0;
                    }
                    // A user agent containing "spider" counts as a robot only when none of safari,
                    // chrome, msie or firefox also appear in it.
                    if (StringFunctions.InStr(-1, sUserAgent, "spider", false) > 0)
                    {
                        if (StringFunctions.InStr(-1, sUserAgent, "safari", false) == 0 && StringFunctions.InStr(-1, sUserAgent, "chrome", false) == 0 &&
                            StringFunctions.InStr(-1, sUserAgent, "msie", false) == 0 && StringFunctions.InStr(-1, sUserAgent, "firefox", false) == 0)
                        {
                            oPortalInfo.lRobotKey = -1;
                            return 0;
                        }
                    }
                }

                FastRecordset oRS = DataMethods.gfrsGetFastRecordset(oPortalInfo.oClientInfo, "RobotKey,BlockRobot", "tdCMSRobots", "RobotUserAgent=" + DataTools.gsStr2Sql(sUserAgent));
                // A known robot from tdCMSRobots gets no log row: the method returns 0 after
                // recording the robot's key and block flag.
                if (!oRS.EOF)
                {
                    oPortalInfo.lRobotKey = oRS[0].lValue;
                    oPortalInfo.bBlockedRobot = oRS[1].bValue;
                    return 0;
                }

                // Before inserting, an anonymous visit (AddressID NULL) from the same IP with a
                // page click in the last 30 minutes is resumed; MAX picks the newest such visit,
                // and that row keeps its own ClientID.
                lLogID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "MAX(l.LogID)", "tdWPLog l INNER JOIN tdWPLogPos lp ON l.LogID=lp.LogID", "l.RemoteIP=" + DataTools.gsStr2Sql(sRemoteIP) + " AND lp.ClickDate>" + DataTools.gsDateTime2Sql(DateTime.Now.AddMinutes(-30)) + " AND l.AddressID IS NULL");
                if (lLogID == 0)
                {
                    sReferer = StringFunctions.Left(Request.ServerVariables["HTTP_REFERER"], 255);
                    string sRefererShort = "";
                    if (!string.IsNullOrEmpty(sReferer))
                    {
                        sRefererShort = StringFunctions.LCase(sReferer);
                        sRefererShort = sRefererShort.Replace("http://", "").Replace("https://", "");
                        sRefererShort = StringFunctions.Split(sRefererShort, "/")[0];
                        if (StringFunctions.InStr(-1, sRefererShort, "www.google.", false) > 0)
                        {
                            if (!string.IsNullOrEmpty(Request.QueryString["gclid"])) sRefererShort = "www.googleadservices.com";
                        }
                    }
                    int lMarketingKeyID = 0;
                    // MKID wins over MK: a numeric id is looked up directly, otherwise MK is
                    // matched against MarketingKeyDesc. An unknown key, or no key at all, stores
                    // 0.
                    int lMarketingKeyIDbyURL = DataTypeFunctions.glCInt(Request.QueryString["MKID"]);
                    string sMarketingKey = Request.QueryString["MK"];
                    if (lMarketingKeyIDbyURL != 0 || !string.IsNullOrEmpty(sMarketingKey))
                    {
                        if (lMarketingKeyIDbyURL != 0) sSQL = "MarketingKeyID=" + lMarketingKeyIDbyURL.ToString();
                        else if (!string.IsNullOrEmpty(sMarketingKey)) sSQL = "MarketingKeyDesc=" + DataTools.gsStr2Sql(sMarketingKey);
                        else sSQL = "";
                        if (!string.IsNullOrEmpty(sSQL)) lMarketingKeyID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "MarketingKeyID", "tdMarketingKeys", sSQL);
                    }
                    // RepeatVisitor uses -1 for true. It is set when any earlier visit row exists
                    // for the same IP, whatever its client ID.
                    int lRepeatVisitor = 0;
                    sSQL = "RemoteIP=" + sRemoteIP.gs2Sql();
                    if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "LogID", "tdWPLog", sSQL))
                        lRepeatVisitor = -1;
                    lLogID = RecordID.glGetNextRecordID(oPortalInfo.oClientInfo, "tdWPLog");
                    sSQL = "INSERT INTO tdWPLog(LogID,ClientID,RemoteIP,UserAgent,Referer,RefererShort,FirstHit,MarketingKey,RepeatVisitor)  VALUES(" +
                        lLogID.ToString() + ", " + oPortalInfo.sLogClientID.gs2Sql() + ", " + sRemoteIP.gs2Sql() + "," +
                        sUserAgent.gs2Sql() + "," + sReferer.gs2Sql(255) + ", " + sRefererShort.gs2Sql(50) + "," + DateTime.Now.gs2Sql() + ", " + lMarketingKeyID + ", " + lRepeatVisitor + ") ";
                    DataMethods2.glDBExecute(oPortalInfo.oClientInfo, sSQL);
                }
            }
            // Reached both for an existing visit and for a new one. The mkinfo parameter then
            // links the visit to an address through gbSetAddress, and the result of that call is
            // ignored.
            oPortalInfo.lLogID = lLogID;
            string sMarketingKeyInfo = Request.QueryString["mkinfo"];            
            if (!string.IsNullOrEmpty(sMarketingKeyInfo)) gbSetAddress(oPortalInfo, sMarketingKeyInfo);
            return lLogID;
        }

        /// <summary>
        /// Logt einen PageCall (Seite wurde aufgerufen )
        /// </summary>
        /// <param name="oPortalInfo"></param>
        /// <param name="lPageID"></param>
        /// <returns></returns>
        /// 
        public static bool gbLogPageCall(PortalInfo oPortalInfo, int lPageID)
        {
            // This overload passes text id 0, so the three-argument version falls back to the
            // TextID page param in the session cache.
            return gbLogPageCall(oPortalInfo, lPageID, 0);
        }
        /// <summary>
        /// Returns false only when no visit is open (lLogID 0). Otherwise it returns true, even if
        /// the insert wrote no row.
        /// </summary>
        public static bool gbLogPageCall(PortalInfo oPortalInfo, int lPageID, int lWPTextID)
        {
            const string sMethod = "WebPortal.LogFunctions.gbLogPageCall()";
            string sSQL;
            int lTextID = lWPTextID;
            string sLogValue = "";
            bool bShortView = false;

            if (oPortalInfo.lLogID == 0) return false;
            if (lTextID == 0)
                lTextID = oPortalInfo.oClientInfo.oSessionCache.glGetValue("WebPortal", "PageParams", "TextID");
            // The new LogPosID is put on PortalInfo before the insert, so gbLogGoogleSearch can
            // later attach its info row to this page view.
            oPortalInfo.lLogPosID = RecordID.glGetNextRecordID(oPortalInfo.oClientInfo, "tdWPLogPos");
            // LogValueID is a per-page setting. Through tdWPLogValues.ValueName it names a session
            // page param whose current value is stored with the page view; without the setting,
            // LogValue is empty.
            int lLogValueID = Toolfunctions.glGetPageSetting(oPortalInfo, lPageID, "LogValueID");
            if (lLogValueID != 0)
            {
                string sLogValueSetting = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "ValueName", "tdWPLogValues", "LogValueID=" + lLogValueID.ToString());
                if (!string.IsNullOrEmpty(sLogValueSetting))
                    sLogValue = oPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "PageParams", sLogValueSetting);
            }

            sSQL = " INSERT INTO tdWPLogPos(LogPosID, LogID, PageID, TextID, ClickDate, LogValue)  VALUES(" + 
                oPortalInfo.lLogPosID.ToString() + ", " +  oPortalInfo.lLogID.ToString() + ", " + 
                lPageID.ToString() + ", " + lTextID.ToString() + ", " + DataTools.gsDateTime2Sql(DateTime.Now) + ", " + DataTools.gsStr2Sql(sLogValue) + ")";
            // On the first view of a visit, FirstLogPosID is still 0, so the counter is reset to 0
            // and then raised to 1 by the next update. Later views only raise the counter and move
            // LastLogPosID.
            if (DataMethods2.glDBExecute(oPortalInfo.oClientInfo, sSQL) > 0)
            {
                //FirstLogPosID in die Treffer-Tabelle schreiben
                if (DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "FirstLogPosID", "tdWPLog", "LogID=" + oPortalInfo.lLogID.ToString()) == 0)
                {
                    DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLog", "WPPageCount=0, FirstLogPosID=" + oPortalInfo.lLogPosID.ToString(), "LogID=" + oPortalInfo.lLogID.ToString());
                    bShortView = true;
                }
                DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLog", "WPPageCount=WPPageCount+1, LastLogPosID=" + oPortalInfo.lLogPosID.ToString(), "LogID=" + oPortalInfo.lLogID.ToString());
            }

            // A first view has no earlier row to close. Otherwise the newest earlier LogPosID of
            // the visit gets this view as its NextLogPosID and, if it had none, the current time
            // as LeaveDate. If the insert wrote nothing, bShortView stays false and this linking
            // still runs.
            if (!bShortView){
			    //Verlassendatum in vorherige LogPosID schreiben
			    int lPrevLogPosID = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "MAX(LogPosID)", "tdWPLogPos", "LogID=" + oPortalInfo.lLogID.ToString() + " AND LogPosID<" + oPortalInfo.lLogPosID.ToString());
			    if (lPrevLogPosID != 0)
			    {
				    DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLogPos", "NextLogPosID=" + oPortalInfo.lLogPosID.ToString(), "LogPosID=" + lPrevLogPosID.ToString());
				    DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLogPos", "LeaveDate=" + DateTime.Now.gs2Sql(), "LogPosID=" + lPrevLogPosID.ToString() + " AND LeaveDate IS NULL");
			    }
		    }

            //Marketingscore
            decimal cMarketingScore = Toolfunctions.gcGetPageSetting(oPortalInfo, lPageID, "MarketingScore");
            // A non-zero MarketingScore page setting is credited for this page to the address and
            // contact ids in oLogInInfo, passed as they are.
            if (cMarketingScore != 0M)
            {
                MarketingScore.glAddScoreValue(oPortalInfo.oClientInfo, oPortalInfo.oLogInInfo.lAddressID, oPortalInfo.oLogInInfo.lContactID, (int)DataEnums.tyMarketingScoreObject.Page, lPageID, cMarketingScore);
            }
            return true;
        }

        /// <summary>
        /// bestimmt eine Adresse
        /// </summary>
        /// <param name="oPortalInfo"></param>
        /// <param name="lAddressID"></param>
        /// <param name="lContactID"></param>
        /// <returns></returns>
        /// 
        public static bool gbSetAddress(PortalInfo oPortalInfo, int lAddressID, int lContactID)
        {
            // Needs an open visit and a non-zero address. ContactID is only written when it is
            // non-zero, so otherwise any contact already on the row is kept.
            if (oPortalInfo.lLogID == 0) return false;
            if (lAddressID == 0) return false;
            String sClause = "AddressID=" + lAddressID.ToString();
            if (lContactID != 0) sClause += ",ContactID=" + lContactID.ToString();
            DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLog", sClause, "LogID=" + oPortalInfo.lLogID.ToString());
            int lRepeatVisitor = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "RepeatVisitor", "tdWPLog", "LogID=" + oPortalInfo.lLogID.ToString());
            // Only a visit not yet marked as a repeat is checked: any older visit (smaller LogID)
            // with the same address sets RepeatVisitor to -1.
            if (lRepeatVisitor == 0)
            {
                string sSQL = "AddressID=" + lAddressID + " AND LogID<" + oPortalInfo.lLogID.ToString();
                if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "AddressID", "tdWPLog", sSQL))
                    DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLog", "RepeatVisitor=-1", "LogID=" + oPortalInfo.lLogID.ToString());
            }
            return true;
        }
        /// <summary>
        /// Takes the encrypted mkinfo query value. An empty value counts as success with nothing to
        /// do.
        /// </summary>
        public static bool gbSetAddress(PortalInfo oPortalInfo, string sMarketingKeyInfo)
        {
            int lAddressID = 0;
            int lContactID = 0;

            if (string.IsNullOrEmpty(sMarketingKeyInfo)) return true;
            try
            {
                // The decrypted text is read as address;contact, and any exception from
                // decrypting, splitting or converting is swallowed. For example, a decrypted "12"
                // sets the address to 12, then reading the second part throws, so contact stays 0
                // and the visit is still linked to address 12.
                sMarketingKeyInfo = BasicFunctions.gsDecrypt(sMarketingKeyInfo, "MarketingKeyAddAddress");
                string[] sMarketingKeyInfos = StringFunctions.Split(sMarketingKeyInfo, ";");
                lAddressID = DataTypeFunctions.glCInt(sMarketingKeyInfos[0]);
                lContactID = DataTypeFunctions.glCInt(sMarketingKeyInfos[1]);
            }
            catch
            {
            }
            if (lAddressID == 0) return false;
            return gbSetAddress(oPortalInfo, lAddressID,lContactID);
        }

        /// <summary>
        /// Records how the visitor arrived, against the current page view: a Google search term,
        /// UTM values or a marketing key. It needs lLogPosID from gbLogPageCall and returns false
        /// only when that id is 0.
        /// </summary>
        public static bool gbLogGoogleSearch(PortalInfo oPortalInfo, HttpRequest Request)
        {
            const string sMethod = "WebPortal.LogFunctions.gbLogGoogleSearch()";
            string sSQL;
            string sSource = "";
            string sMedium = "";
            string sTerm = "";
            string sContent = "";
            string sCampaign = "";
            int lMarketingKeyID = 0;
            bool bLogged = false;
            string sHttpReferer;
            int lPosStart;
            string sSearch = "";
            int lLogType =0;


            if (oPortalInfo.lLogPosID == 0) return false;

            sHttpReferer = StringFunctions.Left(Request.ServerVariables["HTTP_REFERER"], 255);
            if (StringFunctions.Left(sHttpReferer, 18) == "http://www.google." || StringFunctions.Left(sHttpReferer, 19) == "https://www.google.")
            {
                lPosStart = StringFunctions.InStr(-1, sHttpReferer, "?q=", true);
                if (lPosStart == 0) lPosStart = StringFunctions.InStr(-1, sHttpReferer, "&q=", true);
                if (lPosStart > 0)
                {
                    // Keeps the text after q= up to the next &, then URL-decodes it. For example,
                    // ...?q=red+shoes&hl=de gives "red shoes".
                    sSearch = StringFunctions.Mid(sHttpReferer, lPosStart + 3);
                    lPosStart = StringFunctions.InStr(-1, sSearch, "&", true);
                    if (lPosStart > 0) sSearch = StringFunctions.Left(sSearch, lPosStart - 1);
                    sSearch = System.Web.HttpUtility.UrlDecode(sSearch);
                }

                if (sSearch != "")
                {
                    // Search rows use LogType 0. When sSearch is set, the UTM/marketing step below
                    // updates this same row instead of inserting a second one.
                    sSearch = StringFunctions.Left(sSearch, 255);
                    sSQL = "INSERT INTO tdWPLogPosInfos(LogPosID,LogID,LogType,SearchClause)  VALUES(" +
                        oPortalInfo.lLogPosID.ToString() + ", " + oPortalInfo.lLogID.ToString() + ", 0," + DataTools.gsStr2Sql(sSearch) + ")";
                    DataMethods2.glDBExecute(oPortalInfo.oClientInfo, sSQL);
                }
            }

            //nach UTM-Parameter schauen
            if (StringFunctions.InStr(0, sHttpReferer, "utm_source=", true) > 0 || StringFunctions.InStr(0, sHttpReferer, "utm_medium=", true) > 0 ||
                StringFunctions.InStr(0, sHttpReferer, "utm_term=", true) > 0 || StringFunctions.InStr(0, sHttpReferer, "utm_content=", true) > 0 ||
                StringFunctions.InStr(0, sHttpReferer, "utm_campaign=", true) > 0)
            {
                // When any utm_ key appears in the referer, its query part (or the whole referer
                // if there is no ?) is split into name=value pairs. Values are taken raw, without
                // URL decoding, and LogType becomes 1 even if no pair name matched exactly.
                string[] sRefererParts = StringFunctions.Split(sHttpReferer, "?");
                string[] sRefererGetParams;
                if (sRefererParts.Length == 1)
                    sRefererGetParams = StringFunctions.Split(sRefererParts[0], "&");
                else
                    sRefererGetParams = StringFunctions.Split(sRefererParts[1], "&");
                foreach (string sGetParam in sRefererGetParams)
                {
                    string[] sRefererGetParam = StringFunctions.Split(sGetParam, "=");
                    switch (sRefererGetParam[0])
                    {
                        case "utm_source":
                            sSource = sRefererGetParam[1];
                            bLogged = true;
                            break;
                        case "utm_medium":
                            sMedium = sRefererGetParam[1];
                            bLogged = true;
                            break;
                        case "utm_term":
                            sTerm = sRefererGetParam[1];
                            bLogged = true;
                            break;
                        case "utm_content":
                            sContent = sRefererGetParam[1];
                            bLogged = true;
                            break;
                        case "utm_campaign":
                            sCampaign = sRefererGetParam[1];
                            bLogged = true;
                            break;
                    }
                }
                lLogType = 1;
            }

            //oder ob Marketingkeys verwendet wurden
            int lMarketingKeyIDbyURL = DataTypeFunctions.glCInt(Request.QueryString["MKID"]);
            string sMarketingKey = Request.QueryString["MK"];
            // A marketing key from MKID (preferred) or MK always sets lMarketingKeyID. Its source,
            // medium, term, content and campaign fields are only used, with LogType 2, when the
            // referer carried no UTM values.
            if (lMarketingKeyIDbyURL != 0 || !string.IsNullOrEmpty(sMarketingKey))
            {
                string sSQL2 = "";
                if (lMarketingKeyIDbyURL != 0) sSQL2 = "MarketingKeyID=" + lMarketingKeyIDbyURL.ToString();
                else if (!string.IsNullOrEmpty(sMarketingKey)) sSQL2 = "MarketingKeyDesc=" + DataTools.gsStr2Sql(sMarketingKey);
                if (!string.IsNullOrEmpty(sSQL2))
                {
                    Recordset oRS = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "*", "tdMarketingKeys", sSQL2);
                    if (!oRS.EOF)
                    {
                        if (!bLogged)
                        {
                            sSource = oRS["MarketingKeySource"].sValue;
                            sMedium = oRS["MarketingKeyMedium"].sValue;
                            sTerm = oRS["MarketingKeyTerm"].sValue;
                            sContent = oRS["MarketingKeyContent"].sValue;
                            sCampaign = oRS["MarketingKeyCampaign"].sValue;
                            lLogType = 2;
                            bLogged = true;
                        }
                        lMarketingKeyID = oRS["MarketingKeyID"].lValue;
                    }
                }
            }

            //Alternativ die Tracking-ID-Parameter
            if (!bLogged)
            {
                // As a last resort, the UTM parameters of the current request URL are used with
                // LogType 1; missing ones come back null and count as empty in the check below.
                sSource = Request.QueryString["utm_source"];
                sMedium = Request.QueryString["utm_medium"];
                sTerm = Request.QueryString["utm_term"];
                sContent = Request.QueryString["utm_content"];
                sCampaign = Request.QueryString["utm_campaign"];
                lLogType = 1;
            }

            // Nothing is written when there is no key id and all five values are empty. If a
            // search row was already inserted for this page view, it is updated; otherwise a new
            // info row is inserted.
            if (lMarketingKeyID != 0 || !string.IsNullOrEmpty(sSource) || !string.IsNullOrEmpty(sMedium) || !string.IsNullOrEmpty(sTerm) || !string.IsNullOrEmpty(sContent) || !string.IsNullOrEmpty(sCampaign))
            {
                if (string.IsNullOrEmpty (sSearch)){
                    sSQL = "INSERT INTO tdWPLogPosInfos(LogPosID,LogID,LogType,source,medium,term,content,campaign,MarketingKey) " +
                         "VALUES(" +  oPortalInfo.lLogPosID.ToString() + ", " +  oPortalInfo.lLogID.ToString() + ", " + lLogType.ToString() + ", " +
                         DataTools.gsStr2Sql(sSource, 50) + ", " + DataTools.gsStr2Sql(sMedium, 50) + ", " + DataTools.gsStr2Sql(sTerm, 50) + ", " +
                         DataTools.gsStr2Sql(sContent, 255) + ", " + DataTools.gsStr2Sql(sCampaign, 50) + ", " + lMarketingKeyID + ") ";
                	    DataMethods2.glDBExecute(oPortalInfo.oClientInfo, sSQL);
                }
                else{
                    sSQL ="LogType=" + lLogType.ToString() + ",source=" + DataTools.gsStr2Sql(sSource, 50) + ",medium=" + DataTools.gsStr2Sql(sMedium, 50) + ",term=" + DataTools.gsStr2Sql(sTerm, 50) + ",content=" + DataTools.gsStr2Sql(sContent, 255) + ",campaign=" + DataTools.gsStr2Sql(sCampaign, 50) + ",MarketingKey=" + lMarketingKeyID;
                	DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLogPosInfos", sSQL, "LogPosID=" + oPortalInfo.lLogPosID.ToString());
                }
            }

            return true;
        }

        /// <summary>
        /// Resolves and stores the host name of a visit row and returns it through the ref
        /// argument. A non-null HostName from any earlier row with the same IP is reused, including
        /// a stored "-", which then counts as found and returns true.
        /// </summary>
        public static bool gbUpdateHostName(ClientInfo oClientInfo, int lLogID, String sRemoteIP, ref string sHostName)
        {
            sHostName = "";
            sHostName = DataMethods.gsGetDBValue(oClientInfo, "HostName", "tdWPLog", "HostName IS NOT NULL AND RemoteIP=" + DataTools.gsStr2Sql(sRemoteIP));
            if (string.IsNullOrEmpty(sHostName))
            {
                try
                {
                    // A reverse DNS lookup on the IP string, cut to 100 characters. Any exception
                    // leaves the name empty, so "-" is stored below and false is returned.
                    IPHostEntry HostEntry = Dns.GetHostEntry(sRemoteIP);
                    if (HostEntry != null)
                    {
                        sHostName = HostEntry.HostName;
                        sHostName = StringFunctions.Left(sHostName, 100);
                    }
                }
                catch
                {
                }
            }
            bool bReturn;
            if (string.IsNullOrEmpty(sHostName))
            {
                sHostName = "-";
                bReturn = false;
            }
            else bReturn = true;
            DataMethods2.glDBUpdate(oClientInfo, "tdWPLog", "HostName=" + DataTools.gsStr2Sql(sHostName), "LogID=" + lLogID.ToString());
            return bReturn;
        }

        /// <summary>
        /// Keeps one row per product, variant and type for each visitor in tdWPLastProducts, and
        /// refreshes EntryDate on repeat calls. Returns true on every path.
        /// </summary>
        public static bool gbLogProductCall(PortalInfo oPortalInfo, int lPageID, int lType, int lCartID = 0, int lProductID = 0, int lVariantID = 0)
        {
            int lLogValueID = Toolfunctions.glGetPageSetting(oPortalInfo, lPageID, "LogValueID");

            // Only pages whose LogValueID setting is the Product log value are tracked; all other
            // pages return at once.
            if (lLogValueID != (int)DataEnums.tyLogValue.Product) return true;//Seiten ohne Produktbezug (inhaltsbasiert) direkt aussteigen

            //Produkt und Variante müssen im Nachgang angepasst werden, deswegen die Übergabe-Möglichkeit
            if (lProductID == 0)
            {
                // Without an explicit product, the ProductID and VariantID web portal params are
                // used, and any lVariantID passed in is replaced as well.
                lProductID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "ProductID");
                lVariantID = Toolfunctions.glGetWebPortalParam(oPortalInfo, "VariantID");
            }

            // The row key is product, variant, type and portal, plus CartID for the Basket type.
            // It also includes the visitor: ContactID when logged in with a contact, otherwise
            // AddressID when logged in, otherwise the session ClientID.
            string sSql = "ProductID=" + lProductID.ToString() + " AND VariantID=" + lVariantID.ToString() + " AND Type=" + lType.ToString() + " AND PortalID=" + oPortalInfo.lPortalID.ToString();
            if (lType == (int)DataEnums.tyWebPortalLastProductType.Basket)
                sSql += " AND CartID=" + lCartID.ToString();
            if (oPortalInfo.oLogInInfo.bLoggedIn)
            {
                if (oPortalInfo.oLogInInfo.lContactID > 0)
                    sSql = sSql.gsClauseAnd("ContactID=" + oPortalInfo.oLogInInfo.lContactID.ToString());
                else
                    sSql = sSql.gsClauseAnd("AddressID=" + oPortalInfo.oLogInInfo.lAddressID.ToString());
            }
            else
                sSql = sSql.gsClauseAnd("ClientID=" + oPortalInfo.oClientInfo.sClientID.gs2Sql());
            if (DataMethods.gbDBExists(oPortalInfo.oClientInfo, "1", "tdWPLastProducts", sSql))
            {
                DataMethods2.glDBUpdate(oPortalInfo.oClientInfo, "tdWPLastProducts", "EntryDate=" + DateTime.Now.gs2Sql(), sSql);
            }
            else
            {
                // New rows always store ClientID, with AddressID and ContactID set to 0 for
                // anonymous visitors. An anonymous lookup matches by ClientID only, so the same
                // product viewed after login gets its own row keyed by contact or address.
                string sInsert = "INSERT INTO tdWPLastProducts (EntryID, PortalID, CartID, Type, ProductID, VariantID, AddressID, ContactID, ClientID, EntryDate) VALUES (" +
                    RecordID.glGetNextRecordID(oPortalInfo.oClientInfo, "tdWPLastProducts") + "," + oPortalInfo.lPortalID.ToString() + "," + lCartID.ToString() + "," + lType.ToString() + "," + lProductID.ToString() + "," + lVariantID.ToString() + "," +
                    (oPortalInfo.oLogInInfo.bLoggedIn ? oPortalInfo.oLogInInfo.lAddressID : 0) + "," + (oPortalInfo.oLogInInfo.bLoggedIn ? oPortalInfo.oLogInInfo.lContactID : 0) + "," + oPortalInfo.oClientInfo.sClientID.gs2Sql() + "," + DateTime.Now.gs2Sql() + ")";
                DataMethods2.glDBExecute(oPortalInfo.oClientInfo, sInsert);
            }

            return true;
        }




    } //LogFunctions class
} //dorrador.FrontendApp.WebPortal.Main
