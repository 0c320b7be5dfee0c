/*
 * Runs the web portal in-process. msCallPage builds an HttpContext around a handmade
 * HttpWorkerRequest, then calls in order the session lookup, portal lookup, command execution,
 * page choice and page drawing. It returns the drawn HTML and hands back the PortalInfo. A session
 * carries over between calls only when the client ID is passed back, which becomes the
 * ClientID_demo cookie. mvntDB runs raw SQL, both to set up data and to read back what the portal
 * wrote.
 */
using System;
using System.Collections;
using System.IO;
using System.Web;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Main;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using Npgsql;
using Xunit;

namespace dorrador.Tests
{
    /// <summary>Web portal (001/013/015/016/020) through 013's chain on the demo portal of db/data-portal.sql.</summary>
    public sealed class PortalTests
    {
        /// <summary>
        /// Same database as the other test classes: DORRADOR_DB if set, otherwise the local
        /// default.
        /// </summary>
        private static string msDB => Environment.GetEnvironmentVariable("DORRADOR_DB") ?? "Host=127.0.0.1;Port=5432;Database=dorrador;Username=dorrador;Password=dorrador";

        /// <summary>
        /// Opens a connection per call and returns the first column of the first row, or null when
        /// no row comes back; the tests use that null to detect a missing row. Several
        /// semicolon-separated statements may go in one call.
        /// </summary>
        internal static object mvntDB(string sSql)
        {
            using (var oConn = new NpgsqlConnection(msDB))
            {
                oConn.Open();
                using (var oCmd = new NpgsqlCommand(sSql, oConn)) return oCmd.ExecuteScalar();
            }
        }

        /// <summary>The request as the web host hands it over: GET, or POST with a form body.</summary>
        private sealed class Request : HttpWorkerRequest
        {
            /// <summary>
            /// Query string, cookie header and the UTF-8 bytes of the form body; a null body makes
            /// the request a GET.
            /// </summary>
            private readonly string msQuery, msCookie; private readonly byte[] mab;
            /// <summary>
            /// sForm is expected URL-encoded, as a browser posts a form.
            /// </summary>
            public Request(string sQuery, string sForm, string sCookie) { msQuery = sQuery; msCookie = sCookie; mab = sForm == null ? null : System.Text.Encoding.UTF8.GetBytes(sForm); }
            /// <summary>
            /// Every path names /web.aspx, mapped into the temp folder; no such file is created
            /// here.
            /// </summary>
            public override string GetUriPath() => "/web.aspx";
            public override string GetFilePath() => "/web.aspx";
            public override string GetAppPath() => "/";
            public override string GetAppPathTranslated() => Path.GetTempPath();
            public override string GetFilePathTranslated() => Path.Combine(Path.GetTempPath(), "web.aspx");
            /// <summary>
            /// MapPath resolves any virtual path into the temp folder as well.
            /// </summary>
            public override string MapPath(string sPath) => Path.Combine(Path.GetTempPath(), sPath.TrimStart('/'));
            public override string GetQueryString() => msQuery;
            public override string GetRawUrl() => "/web.aspx?" + msQuery;
            /// <summary>
            /// POST exactly when a form body was given.
            /// </summary>
            public override string GetHttpVerbName() => mab == null ? "GET" : "POST";
            public override string GetHttpVersion() => "HTTP/1.1";
            public override string GetRemoteAddress() => "127.0.0.1";
            public override int GetRemotePort() => 40000;
            public override string GetLocalAddress() => "127.0.0.1";
            public override int GetLocalPort() => 80;
            /// <summary>
            /// Known headers are a fixed user agent, a host, and the cookie, which is null when no
            /// client ID was passed. Content type and length are set only for a POST, the length
            /// being the body's byte count. All other headers are null.
            /// </summary>
            public override string GetKnownRequestHeader(int i) => i == HeaderUserAgent ? "PortalTests" : i == HeaderContentType && mab != null ? "application/x-www-form-urlencoded" : i == HeaderContentLength && mab != null ? mab.Length.ToString() : i == HeaderHost ? "127.0.0.1" : i == HeaderCookie ? msCookie : null;
            /// <summary>
            /// The whole form body is handed over preloaded, so nothing more is read from the
            /// request.
            /// </summary>
            public override byte[] GetPreloadedEntityBody() => mab;
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            /// <summary>
            /// Response output is discarded here: the HTML comes from the FastString that bDrawPage
            /// fills, and cookies are read from HttpResponse.Cookies.
            /// </summary>
            public override void SendStatus(int lStatus, string s) { }
            public override void SendKnownResponseHeader(int i, string s) { }
            public override void SendUnknownResponseHeader(string sName, string s) { }
            public override void SendResponseFromMemory(byte[] ab, int l) { }
            public override void SendResponseFromFile(string s, long l1, long l2) { }
            public override void SendResponseFromFile(IntPtr p, long l1, long l2) { }
            public override void FlushResponse(bool b) { }
            public override void EndOfRequest() { }
        }

        /// <summary>What web.aspx does: session, portal, command, page; returns the HTML.</summary>
        internal static string msCallPage(string sQuery, out PortalInfo oPortalInfo, string sForm = null, string sClientID = null, string sAppName = "PortalTests")
        {
            // HttpApplicationState has no public constructor, so it is created through reflection
            // with non-public access; AppName is set to the caller's name.
            var oApplication = (HttpApplicationState)Activator.CreateInstance(typeof(HttpApplicationState), true);
            oApplication["AppName"] = sAppName;
            // A passed client ID becomes the ClientID_demo cookie, which is how an earlier session
            // is restored.
            var oContext = new HttpContext(new Request(sQuery, sForm, sClientID == null ? null : "ClientID_demo=" + sClientID));
            HttpRequest oRequest = oContext.Request;
            // Browser capabilities are given by hand, with cookies marked as supported, instead of
            // being looked up for the request.
            oRequest.Browser = new HttpBrowserCapabilities { Capabilities = new Hashtable(StringComparer.OrdinalIgnoreCase) { ["cookies"] = "true", ["type"] = "Test", ["browser"] = "Test", ["version"] = "1.0", ["majorver"] = "1", ["minorver"] = "0" } };
            HttpResponse oResponse = oContext.Response;
            string sErrText = "";
            // Finds or creates the session from the cookie; on failure, the assert shows sErrText.
            ClientInfo oClientInfo = MainFunctions.goGetClientInfo(oRequest, oApplication, oResponse, ref sErrText);
            Assert.True(oClientInfo != null, sErrText);
            oPortalInfo = MainFunctions.goGetPortalInfo(oClientInfo, oRequest, oResponse);
            // The command runs before the page is chosen and drawn, so a login, logoff or sort
            // posted with this request already shows in the returned HTML.
            MainFunctions.gbExecuteCommand(oPortalInfo);
            int lPageID = MainFunctions.glGetPage(oPortalInfo, oRequest);
            var osHTML = new FastString();
            // Failure messages come from the session's error list.
            Assert.True(PageFunctions.bDrawPage(oPortalInfo, lPageID, osHTML), oClientInfo.oErrors.sErrText());
            return osHTML.sString;
        }

        /// <summary>J06 + J08 + J15: a visitor gets a session of the portal user, the page is found by its name and drawn from its element tree.</summary>
        [Fact]
        public void PageRendersFromElementTree()
        {
            // Key names the portal and the page: page home of portal demo.
            string sHTML = msCallPage("Key=demo/home.aspx", out PortalInfo oPortalInfo);
            Assert.Equal(1, oPortalInfo.lPortalID);
            // Without a login, the session runs as the portal user "Shop".
            Assert.Equal("Shop", oPortalInfo.oClientInfo.oClientProperties.sCurrentUser);
            Assert.Contains("Willkommen im Demo-Portal", sHTML);
            Assert.Contains("<hr id=\"Line\"", sHTML);
            Assert.Contains("<p class=\"footer\">dorrador demo</p>", sHTML);
            // Element order: the welcome text comes before the page text, and the line comes
            // before the footer.
            Assert.True(sHTML.IndexOf("Willkommen") < sHTML.IndexOf("Dies ist die erste Seite") && sHTML.IndexOf("<hr") < sHTML.IndexOf("footer"));
        }

        /// <summary>J06: the session cookie brings the visitor back to his session; each hit is logged under one visit.</summary>
        [Fact]
        public void SessionIsRestoredAndHitsLogged()
        {
            msCallPage("Key=demo/home.aspx", out PortalInfo oFirst);
            string sClientID = oFirst.oClientInfo.sClientID;
            // Counts the hits on page 1 under this visit's log entry.
            long lHits = Convert.ToInt64(mvntDB("SELECT COUNT(*) FROM tdWPLogPos WHERE PageID=1 AND LogID=" + oFirst.lLogID));
            Assert.True(oFirst.lLogID > 0 && lHits > 0);
            // Sending the client ID back restores the same session and visit, and adds exactly one
            // hit.
            msCallPage("Key=demo/home.aspx", out PortalInfo oSecond, null, sClientID);
            Assert.Equal(sClientID, oSecond.oClientInfo.sClientID);
            Assert.Equal(oFirst.lLogID, oSecond.lLogID);
            Assert.Equal(lHits + 1, Convert.ToInt64(mvntDB("SELECT COUNT(*) FROM tdWPLogPos WHERE PageID=1 AND LogID=" + oFirst.lLogID)));
        }

        /// <summary>J07 + J12: a link of the cookie banner carries the command and the choice; the element stores it.</summary>
        [Fact]
        public void PostedCommandRunsElement()
        {
            msCallPage("Key=demo/home.aspx", out PortalInfo oPortalInfo);
            // The link to page 1 with the choice wfCookiePolicy=2 added to it.
            string sLink = Links.gsGetPageLink(oPortalInfo, 1, 0, false, "wfCookiePolicy=2", 8);
            // Old choices from this remote address are removed, so the row checked below comes
            // from this call.
            mvntDB("DELETE FROM tdWPCookiePolicies WHERE RemoteIP='127.0.0.1'");
            Assert.StartsWith("/web/demo/home.aspx?", sLink);
            // Only the part after '?' is appended to Key, carrying the command and the choice.
            msCallPage("Key=demo/home.aspx&" + sLink.Substring(sLink.IndexOf('?') + 1), out oPortalInfo, null, oPortalInfo.oClientInfo.sClientID);
            Assert.Equal(2, Convert.ToInt32(mvntDB("SELECT CookiePolicy FROM tdWPCookiePolicies WHERE RemoteIP='127.0.0.1' AND PortalID=1")));
            // The choice is also written to the cookie named after portal 1.
            Assert.Equal("2", oPortalInfo.oResponse.Cookies["wfPortalCookiePolicy_1"]["wfPolicy"]);
        }

        /// <summary>J09 + J14: the login form posts e-mail and password; only the right password logs in, the show conditions swap log-in and log-off.</summary>
        [Fact]
        public void LogInAndLogOff()
        {
            // Account 9001 gets an e-mail and a CMS entry; its password is set through gbSetPWD
            // rather than inserted.
            mvntDB("DELETE FROM tdAddresses WHERE AddressID=9001; DELETE FROM tdCMSUsers WHERE CMSAccount=9001; DELETE FROM tdCMSUsersPassword WHERE CMSAccount=9001;"
                + "INSERT INTO tdAddresses (AddressID, EMail, Name1, InActive, CMSEntry) VALUES (9001, 'kunde@example.test', 'Kunde', 0, -1); INSERT INTO tdCMSUsers (CMSAccount, CMSAccountType) VALUES (9001, 1000)");
            string sHTML = msCallPage("Key=demo/home.aspx", out PortalInfo oPortalInfo);
            Assert.True(LogInFunctions.gbSetPWD(oPortalInfo.oClientInfo, (int)Portal.wfEnumPublicPortalCMSType.Addresses, 9001, "geheim"));
            // While logged out, the page shows the login form.
            Assert.Contains("name=\"txtLogin\"", sHTML);
            string sClientID = oPortalInfo.oClientInfo.sClientID;

            // A wrong password leaves the session logged out.
            msCallPage("Key=demo/home.aspx", out oPortalInfo, "txtWebPortalCmd=6&txtLogin=kunde@example.test&txtPWD=falsch", sClientID);
            Assert.False(oPortalInfo.oLogInInfo.bLoggedIn);

            sHTML = msCallPage("Key=demo/home.aspx", out oPortalInfo, "txtWebPortalCmd=6&txtLogin=kunde@example.test&txtPWD=geheim", sClientID);
            Assert.True(oPortalInfo.oLogInInfo.bLoggedIn);
            Assert.Equal(9001, oPortalInfo.oLogInInfo.lAddressID);
            // Once logged in, the show conditions hide the login form and show Logoff.
            Assert.DoesNotContain("name=\"txtLogin\"", sHTML);
            Assert.Contains("id=\"Logoff\"", sHTML);

            // A plain request on the same session stays logged in.
            msCallPage("Key=demo/home.aspx", out oPortalInfo, null, sClientID);
            Assert.True(oPortalInfo.oLogInInfo.bLoggedIn);
            // Posting command 7 logs off, and the login form returns.
            sHTML = msCallPage("Key=demo/home.aspx", out oPortalInfo, "txtWebPortalCmd=7", sClientID);
            Assert.False(oPortalInfo.oLogInInfo.bLoggedIn);
            Assert.Contains("name=\"txtLogin\"", sHTML);
        }

        /// <summary>J14: a parameter condition (ConditionEvent) shows its element only while the portal parameter matches.</summary>
        [Fact]
        public void ShowConditionFollowsPortalParameter()
        {
            string sHTML = msCallPage("Key=demo/home.aspx", out PortalInfo oPortalInfo);
            // The campaign text is absent while no Campaign parameter is set.
            Assert.DoesNotContain("Sommeraktion", sHTML);
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "Campaign", "summer");
            // gbElementIsAllowed checks element 9's condition against the current parameter, and
            // "summer" matches it.
            Assert.True(WPElement.gbElementIsAllowed(oPortalInfo, 9));
            Toolfunctions.gbSetWebPortalParam(oPortalInfo, "Campaign", "winter");
            // "winter" does not match, so the element is hidden again.
            Assert.False(WPElement.gbElementIsAllowed(oPortalInfo, 9));
        }

        /// <summary>J16: copy an element with its texts and paste it into a container (export → import), then delete it.</summary>
        [Fact]
        public void CopyPasteAndDeleteElement()
        {
            msCallPage("Key=demo/home.aspx", out PortalInfo oPortalInfo);
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            // Exports element 3 together with its texts.
            Assert.True(dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbCopyElement(oClientInfo, 3));
            // Imports the export under parent element 2; the result is the new element's ID.
            int lNewID = dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.glPasteElement(oClientInfo, 2, 1);
            Assert.True(lNewID > 9, oClientInfo.oErrors.sErrText());
            Assert.Equal(2, Convert.ToInt32(mvntDB("SELECT ParentElement FROM tdWPElements WHERE ElementID=" + lNewID)));
            // The copy's Text entry equals the text of element 3.
            Assert.Equal("Dies ist die erste Seite des Portals.", mvntDB("SELECT TextContent FROM tdWPElementTexts WHERE TextName='Text' AND ElementID=" + lNewID));
            Assert.True(dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbDeleteElement(oClientInfo, lNewID));
            // Deleting removes the element row...
            Assert.Equal(0L, Convert.ToInt64(mvntDB("SELECT COUNT(*) FROM tdWPElements WHERE ElementID=" + lNewID)));
            // ...and its texts.
            Assert.Equal(0L, Convert.ToInt64(mvntDB("SELECT COUNT(*) FROM tdWPElementTexts WHERE ElementID=" + lNewID)));
        }

        /// <summary>J17: an element style set through the edit API ends up in the portal's generated WPElements.css.</summary>
        [Fact]
        public void ElementStylesheetIsGenerated()
        {
            msCallPage("Key=demo/home.aspx", out PortalInfo oPortalInfo);
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            // A fresh folder under temp receives the generated file and is deleted at the end.
            oClientInfo.sDocPath = Path.Combine(Path.GetTempPath(), "PortalTests" + Guid.NewGuid().ToString("N"));
            // Sets the color of element 1 through the edit API.
            Assert.True(dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementStyleValue(oClientInfo, 1, "color", "#c00", ""));
            Assert.True(dorrador.FrontendApp.WebPortal.BaseUpdates.StyleSheets.gbWriteElementsStylesheetFile(oClientInfo, 1), oClientInfo.oErrors.sErrText());
            // The file lies under the document path, then the current database, WebPortal, portal
            // demo and css.
            string sCSS = File.ReadAllText(Path.Combine(oClientInfo.sDocPath, oClientInfo.oClientProperties.sCurrentDatabase, "WebPortal", "demo", "css", "WPElements.css"));
            // Element 1's rule appears as #Title with the new color.
            Assert.Contains("#Title{", sCSS);
            Assert.Contains("color:#c00;", sCSS);
            // Line has no style set, so no rule is written for it.
            Assert.DoesNotContain("#Line{", sCSS);
            Directory.Delete(oClientInfo.sDocPath, true);
        }

        /// <summary>J19: the registered process ClearLogRobots removes robot visits from the log and keeps the others.</summary>
        [Fact]
        public void ClearLogRobotsProcessRemovesRobotVisits()
        {
            // Visit 9101 has a crawler user agent and visit 9102 a browser one, each with one hit
            // on page 1.
            mvntDB("DELETE FROM tdWPLog WHERE LogID IN (9101,9102); DELETE FROM tdWPLogPos WHERE LogID IN (9101,9102);"
                + "INSERT INTO tdWPLog (LogID, ClientID, RemoteIP, UserAgent) VALUES (9101, 'R', '10.0.0.1', 'Googlebot/2.1'), (9102, 'H', '10.0.0.2', 'Mozilla/5.0');"
                + "INSERT INTO tdWPLogPos (LogPosID, LogID, PageID) VALUES (9101, 9101, 1), (9102, 9102, 1)");
            msCallPage("Key=demo/home.aspx", out PortalInfo oPortalInfo);
            string sMsg = "";
            // The process runs by its registered name with empty arguments; sMsg carries its
            // message on failure.
            Assert.True(dorrador.Sys.Main.ProcessFunctions.gbRunServerProcess(oPortalInfo.oClientInfo, "ClearLogRobots", "", ref sMsg), sMsg);
            // Both the robot visit and its hits must be gone, so their counts add up to 0.
            Assert.Equal(0L, Convert.ToInt64(mvntDB("SELECT COUNT(*) FROM tdWPLog WHERE LogID=9101")) + Convert.ToInt64(mvntDB("SELECT COUNT(*) FROM tdWPLogPos WHERE LogID=9101")));
            // The browser visit keeps its hit.
            Assert.Equal(1L, Convert.ToInt64(mvntDB("SELECT COUNT(*) FROM tdWPLogPos WHERE LogID=9102")));
        }

        /// <summary>J18: the SEO audit task "texts without direct name" reports exactly the texts of the profile language that lack one.</summary>
        [Fact]
        public void SEOAuditFindsTextsWithoutDirectName()
        {
            // Text 9201 has a direct name in language D and none in E; text 9202 has none in D.
            mvntDB("DELETE FROM tdWPTexts WHERE TextID IN (9201,9202); DELETE FROM tdWPTextContents WHERE TextID IN (9201,9202); DELETE FROM tdSEOCheckTaskSettings WHERE ProfileID=91;"
                + "INSERT INTO tdWPTexts (TextID, TextDesc, Inactive) VALUES (9201, 'Sommer', 0), (9202, 'Winter', 0);"
                + "INSERT INTO tdWPTextContents (TextID, LanguageID, DirectCallName) VALUES (9201, 'D', 'sommer'), (9202, 'D', ''), (9201, 'E', '')");
            msCallPage("Key=demo/home.aspx", out PortalInfo oPortalInfo);
            ClientInfo oClientInfo = oPortalInfo.oClientInfo;
            // Limits profile 91 to language D.
            Assert.True(dorrador.FrontendApp.WebPortal.BaseUpdates.SEOCheckTools.gbSaveTaskSetting(oClientInfo, -1, 91, "LanguageID", "D"));
            // Runs check task 42 of profile 91.
            Assert.True(dorrador.FrontendApp.WebPortal.BaseUpdates.SEOCheckTools.gbCheckTasks(oClientInfo, 91, 42));
            // Only 9202 is reported, because 9201's missing name is in E, outside the profile
            // language. The IN clause keeps results for other texts out of the comparison.
            Assert.Equal("9202", mvntDB("SELECT string_agg(RecordID, ',') FROM tdSEOCheckResults WHERE ProfileID=91 AND TaskID=42 AND RecordID IN ('9201','9202')"));
        }

        /// <summary>J10: a password set for a portal account is stored as a salted hash; only the exact password passes.</summary>
        [Fact]
        public void PasswordIsSetAsHashAndChecked()
        {
            mvntDB("DELETE FROM tdAddresses WHERE AddressID=9002; DELETE FROM tdCMSUsersPassword WHERE CMSAccount=9002; INSERT INTO tdAddresses (AddressID, EMail, Name1, InActive, CMSEntry) VALUES (9002, 'neu@example.test', 'Neu', 0, -1)");
            msCallPage("Key=demo/home.aspx", out PortalInfo oPortalInfo);
            // Sets the password of address 9002 through the PortalInfo overload.
            Assert.True(LogInFunctions.gbSetPWD(oPortalInfo, 9002, false, "Start123"));
            string sStored = (string)mvntDB("SELECT Password FROM tdCMSUsersPassword WHERE CMSAccount=9002 AND CMSAccountType=1000");
            // The stored value must exist and must not contain the plain password.
            Assert.False(string.IsNullOrEmpty(sStored) || sStored.Contains("Start123"));
            Assert.True(LogInFunctions.gbCheckPWD(oPortalInfo, 9002, false, "Start123"));
            // The check is case-sensitive: changing the case of one letter fails.
            Assert.False(LogInFunctions.gbCheckPWD(oPortalInfo, 9002, false, "start123"));
        }
    }
}
