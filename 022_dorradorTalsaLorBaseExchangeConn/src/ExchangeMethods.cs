/*
 * Stores and reads Exchange synchronization settings in client database tables and builds EWS
 * connections from them. Per-domain server URLs live in tdExchangeURLs. Connections and their
 * error counters live in tdExchangeConnections, record-to-item mappings in TdExchangeRecordItems,
 * and discovered calendar folders in TdExchangeFolders. Connection callers fill an
 * ExchangeUserData and pass it to goGetExchangeService, which fills in a missing tenant, client id
 * and secret from general properties and connects; the resulting service is then used to list
 * calendar folders into the database. Secrets are stored with a "$_$" prefix by gsEncryptPwd, so
 * gsDecryptPwd can tell encrypted values from stored plain ones.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using MyTrace = System.Diagnostics.Trace;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Xml;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Base.ExchangeConnector
{
    /// <summary>
    /// Holds static helpers only. The single field is the constant key that the encrypt and decrypt
    /// methods share, so nothing here keeps state between calls.
    /// </summary>
    public class ExchangeMethods
    {
        /// <summary>
        /// The same key must be used on both sides, because gsEncryptPwd and gsDecryptPwd both hand
        /// it to BasicFunctions. Stored secrets are written with one key and later read back with
        /// it.
        /// </summary>
        private const string sKey = @"<ENCRYPTION_KEY_PLACEHOLDER>";

        /// <summary>
        /// Reads a boolean general property and passes false as the default. The calendar and task
        /// variants below work the same way, each with its own property name.
        /// </summary>
        public static bool gbChangeableAddressSyncDirection(ClientInfo oClientInfo)
        {
            return GeneralProperties.gbGetGeneralProperty(oClientInfo, "ChangeableAddressSyncDirection", false);
        }

        public static bool gbChangeableCalendarSyncDirection(ClientInfo oClientInfo)
        {
            return GeneralProperties.gbGetGeneralProperty(oClientInfo, "ChangeableCalendarSyncDirection", false);
        }

        public static bool gbChangeableTaskSyncDirection(ClientInfo oClientInfo)
        {
            return GeneralProperties.gbGetGeneralProperty(oClientInfo, "ChangeableTaskSyncDirection", false);
        }

        /// <summary>
        /// Global fallback server URL, with an empty string as the default. gReadAllCalendars uses
        /// it only when no per-domain URL is stored for the mail address.
        /// </summary>
        public static string gsGetExchangeURL(ClientInfo oClientInfo)
        {
            return GeneralProperties.gsGetGeneralProperty(oClientInfo, "ExchangeURL", "");
        }

        private static string msGetDomainName(string sMailAddress)
        {
            if (sMailAddress.Contains("@"))
            {
                // IndexOf finds the first "@", so "x@y@z" yields "y@z". An address ending in "@"
                // yields an empty domain.
                return sMailAddress.Substring(sMailAddress.IndexOf("@") + 1);
            }
            else return string.Empty;
        }

        /// <summary>
        /// Looks up the per-domain URL in tdExchangeURLs with a parameterized query. It returns
        /// empty when the address has no domain, and otherwise whatever the lookup yields, with ""
        /// passed as the default when no row matches.
        /// </summary>
        public static string gsGetExchangeURL(ClientInfo oClientInfo, string sMailAddress)
        {
            string sDomainName = msGetDomainName(sMailAddress);
            if (!string.IsNullOrEmpty(sDomainName))
            {
                return DataMethods.gsGetDBValuePQ(oClientInfo, "ExchangeURL", "tdExchangeURLs", "Domain=@DomainName", new QueryParams("DomainName", sDomainName), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);                
            }
            else return string.Empty;
        }

        /// <summary>
        /// Writes -1 into InActive. The gbHas...Connections checks and the wizard's duplicate check
        /// filter on InActive=0, so a connection marked here no longer counts in them.
        /// </summary>
        internal static void mSetInActive(ClientInfo oClientInfo, int lConnectionID)
        {
            DataMethods2.glDBUpdate(oClientInfo, "tdExchangeConnections", "InActive=-1", "ExchangeConnectionID=" + lConnectionID.ToString());
        }
        
        /// <summary>
        /// Increments the counter inside the SQL statement itself and stamps LastErrorDate with the
        /// server's GETDATE(). No read of the old value is needed in code.
        /// </summary>
        internal static void mIncreaseErrorCount(ClientInfo oClientInfo, int lConnectionID)
        {
            DataMethods2.glDBUpdate(oClientInfo, "tdExchangeConnections", "ErrorCount=ErrorCount+1,LastErrorDate=GETDATE()", "ExchangeConnectionID=" + lConnectionID.ToString());
        }

        /// <summary>
        /// Overwrites the counter with an absolute value, unlike mIncreaseErrorCount. LastErrorDate
        /// is left untouched, so passing 0 here differs from mEmptyErrorCount.
        /// </summary>
        internal static void mUpdateErrorCount(ClientInfo oClientInfo, int lConnectionID, int lErrorCount)
        {
            DataMethods2.glDBUpdate(oClientInfo, "tdExchangeConnections", "ErrorCount=" + lErrorCount.ToString(), "ExchangeConnectionID=" + lConnectionID.ToString());
        }

        /// <summary>
        /// Reads the connection's LogInfo flag, passing false as the default value for the lookup.
        /// </summary>
        internal static bool mbLogInfo(ClientInfo oClientInfo, int lConnectionID)
        {
            return (DataMethods.gbGetDBValue(oClientInfo, "LogInfo", "tdExchangeConnections", "ExchangeConnectionID=" + lConnectionID.ToString(),false, PublicEnums.wfEnumDataSources.wfDataSourceClient));
        }
        /// <summary>
        /// Resets the counter to 0 and clears LastErrorDate, undoing both columns that
        /// mIncreaseErrorCount writes.
        /// </summary>
        internal static void mEmptyErrorCount(ClientInfo oClientInfo, int lConnectionID)
        {
            DataMethods2.glDBUpdate(oClientInfo, "tdExchangeConnections", "ErrorCount=0,LastErrorDate=NULL", "ExchangeConnectionID=" + lConnectionID.ToString());
        }

        /// <summary>
        /// Inserts or updates the per-domain URL. It returns true without writing when the address
        /// has no domain or the stored URL already equals the new one. It returns false only when
        /// the insert throws, after adding a translated error message.
        /// </summary>
        public static bool gbSetExchangeURL(ClientInfo oClientInfo, string sMailAddress, string sExchangeURL)
        {
            string sDomainName = msGetDomainName(sMailAddress);
            if (string.IsNullOrEmpty(sDomainName)) return true;
            string sTableName = "tdExchangeURLs";
            string sQuery = "Domain=@Domain";
            QueryParams oParams = new QueryParams("Domain", sDomainName);
            
            // Reading first means an unchanged URL causes no write at all. string.Equals compares
            // ordinally and case-sensitively, so a URL that differs only in letter case is written
            // again.
            string sCurrentExchangeurl=DataMethods.gsGetDBValuePQ(oClientInfo,"ExchangeURL",sTableName,sQuery,oParams ,"", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (!string.Equals(sExchangeURL , sCurrentExchangeurl))
            {
                // The new URL joins the same parameter set, so one oParams serves the existence
                // check (which uses only @Domain), the update and the insert.
                oParams.AddParamString("ExchangeURL", sExchangeURL);
                // The existence check decides between update and insert. The empty result of the
                // read above cannot make this choice, because it comes both from a missing row and
                // from a row with an empty URL.
                if (DataMethods.gbDBExistsPQ(oClientInfo, "1", sTableName, sQuery, oParams, PublicEnums.wfEnumDataSources.wfDataSourceClient))
                {
                    DataMethods2.glDBUpdatePQ(oClientInfo, sTableName, "ExchangeURL=@ExchangeURL", sQuery, oParams);
                }
                else
                {
                    // Only the insert is guarded here. An exception from the read, the existence
                    // check or the update reaches the caller.
                    try
                    {
                        string sSqlCmd = "INSERT INTO tdExchangeURLs (Domain,ExchangeURL) VALUES (@Domain,@ExchangeURL)";
                        DataMethods2.glDBExecutePQ(oClientInfo, sSqlCmd, oParams);
                    }
                    catch
                    {
                        oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der Daten"));
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Only active address connections (InActive=0) count. A connection set inactive by
        /// mSetInActive (-1) is ignored.
        /// </summary>
        public static bool gbHasAddressConnections(ClientInfo oClientInfo)
        {
            return (DataMethods.gbDBExists(oClientInfo, "ExchangeConnectionID", "TdExchangeConnections", "SyncDataType='Addresses' and InActive=0", PublicEnums.wfEnumDataSources.wfDataSourceClient));
        }

        public static bool gbHasCalendarConnections(ClientInfo oClientInfo)
        {
            // Matches SyncDataType 'Calendar', the value gbSaveCalendarConfiguration writes.
            return (DataMethods.gbDBExists(oClientInfo, "ExchangeConnectionID", "TdExchangeConnections", "SyncDataType='Calendar' and InActive=0", PublicEnums.wfEnumDataSources.wfDataSourceClient));
        }

        public static bool gbHasTaskConnections(ClientInfo oClientInfo)
        {
            // Matches SyncDataType 'Task', singular. No save method in this class writes that
            // value.
            return (DataMethods.gbDBExists(oClientInfo, "ExchangeConnectionID", "TdExchangeConnections", "SyncDataType='Task' and InActive=0", PublicEnums.wfEnumDataSources.wfDataSourceClient));
        }

        /// <summary>
        /// Maps a local record to its Exchange item for one connection. An existing mapping is
        /// found by connection, entity number and record id. If one exists, its item id and sync
        /// date are updated; otherwise a new row is inserted.
        /// </summary>
        public static void gUpdateExchangeItem(ClientInfo oClientInfo, int lConnectionID, wfEnumEntities oEntity, int lRecordID, string sExchangeItemID, DateTime dtLastSyncDate)
        {
            // A result of 0, the default passed in, means no mapping row exists yet and sends
            // control to the insert branch.
            int lExchangeRecordItemID = DataMethods.glGetDBValue(oClientInfo, "ExchangeRecordItemID", "TdExchangeRecordItems", "ExchangeConnectionID=" + lConnectionID.ToString() + " AND EntityID=" + ((int)oEntity).ToString() + " AND RecordID=" + lRecordID.ToString(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if (lExchangeRecordItemID > 0) DataMethods2.glDBUpdate(oClientInfo, "TdExchangeRecordItems", "ExchangeItemID=" + DataTools.gsStr2Sql(sExchangeItemID) + ",LastSyncDate=" + DataTools.gsDateTime2Sql(dtLastSyncDate), "ExchangeRecordItemID=" + lExchangeRecordItemID.ToString());
            else
            {
                // The new key comes from the RecordID counter and is written explicitly into the
                // row, so it must be fetched before the insert runs.
                lExchangeRecordItemID = RecordID.glGetNextRecordID(oClientInfo, "TdExchangeRecordItems");
                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO TdExchangeRecordItems (ExchangeRecordItemID,ExchangeConnectionID,EntityID,RecordID,ExchangeItemID,LastSyncDate)" +
                    "VALUES (" + lExchangeRecordItemID.ToString() + "," + lConnectionID.ToString() + "," + ((int)oEntity).ToString() + "," + lRecordID.ToString() + "," + DataTools.gsStr2Sql(sExchangeItemID) + "," + DataTools.gsDateTime2Sql(dtLastSyncDate) + ")");
            }
        }

        /// <summary>
        /// Builds the EWS service for a connection. It turns the plain password into a SecureString
        /// and fills an empty tenant, client id or client secret from general properties,
        /// decrypting the secret. It optionally attaches a file trace listener, then connects
        /// through Service.oConnectToService. oUserData is changed in place, so callers see the
        /// filled values afterwards. Any exception is reported, and null is returned.
        /// </summary>
        public static ExchangeService goGetExchangeService(ClientInfo oClientInfo, ref ExchangeUserData oUserData)
        {
            try
            {
                // NetworkCredential exposes the given string as a SecurePassword. The user name
                // plays no part here and is left empty.
                oUserData.oPassword = new System.Net.NetworkCredential("", oUserData.sPassword).SecurePassword;
                if (oUserData.sTenantName.bIsNullOrEmpty())
                {
                    oUserData.sTenantName = GeneralProperties.gsGetGeneralProperty(oClientInfo, "TenantName");
                }

                if(oUserData.sClientId.bIsNullOrEmpty())
                {
                    oUserData.sClientId = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Client");
                }

                if (oUserData.sClientSecret.bIsNullOrEmpty())
                {
                    // The stored general property is decrypted. A value without the "$_$" prefix
                    // passes through gsDecryptPwd unchanged.
                    oUserData.sClientSecret = gsDecryptPwd(GeneralProperties.gsGetGeneralProperty(oClientInfo, "ExchangeClientValue"));                    
                }

                // Tracedatei öffnen
                ITraceListener oTrace = null;
                
                // Tracing is off by default. Only when LogExchangeAPI is set is a
                // TextFileTraceListener handed to the connection; otherwise null is passed.
                if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "LogExchangeAPI", false))
                        oTrace = new TextFileTraceListener();
                
                ExchangeService oService = Service.oConnectToService(oUserData, oTrace);
                
                return oService;
            }
            catch (System.Exception e)
            {
                // The system log gets the message only when the connection's bLogInfo flag is set.
                // The error list always gets it, prefixed with the connection id and address.
                if (oUserData.bLogInfo) oClientInfo.LogSysEvent("goGetExchangeService: " + oUserData.lExchangeConnectionID.ToString() + " / " + oUserData.sEmailAddress + " / " + e.Message);
                oClientInfo.oErrors.bAdd("goGetExchangeService: " + oUserData.lExchangeConnectionID.ToString() + " / " + oUserData.sEmailAddress + " / " + e.Message);
            }
            return null;
        }
                
        /// <summary>
        /// Overload without tenant, client id or secret. Passing null makes goGetExchangeService
        /// fall back to the general properties for all three.
        /// </summary>
        public static bool gbCheckExchangeConnection(ClientInfo oClientInfo, string sMailaddress, string sLoginname, string sLoginPassword, ref string sExchangeURL)
        {
            return gbCheckExchangeConnection(oClientInfo, sMailaddress, sLoginname, sLoginPassword, null, null,  null, ref sExchangeURL);
        }

        /// <summary>
        /// Tests a connection by connecting and rereading the mailbox's calendar folders. On
        /// success it writes the URL back into sExchangeURL and returns true. It returns false when
        /// no URL is set, when the service could not be built, or when reading throws. Reading the
        /// folders also replaces the stored calendar folder rows for this address as a side effect.
        /// </summary>
        public static bool gbCheckExchangeConnection(ClientInfo oClientInfo, string sMailaddress, string sLoginname, string sLoginPassword, string sTenantName, string sClientId, string sClientSecret, ref string sExchangeURL)
        {
            ExchangeUserData oData = new ExchangeUserData(goGetEWSVersion(oClientInfo));
            oData.oClientInfo = oClientInfo;
            // An empty URL leaves oExchangeURL null. sExchangeURL must not be null, or Length
            // throws. A string that is not an absolute URI makes the Uri constructor throw here,
            // before the try block, so that exception reaches the caller.
            if (sExchangeURL.Length > 0) oData.oExchangeURL = new Uri(sExchangeURL);
            oData.sEmailAddress = sMailaddress;
            oData.sLoginname = sLoginname;
            oData.sPassword = sLoginPassword;
            oData.sTenantName = sTenantName;
            oData.sClientId = sClientId;
            oData.sClientSecret = sClientSecret;

            try
            {
                ExchangeService oService = goGetExchangeService(oClientInfo, ref oData);
                // The URL check runs first, so with no URL the folders are never read or deleted.
                // A null service from a failed connect makes mbReadAllCalendars return false.
                if (oData.oExchangeURL!=null && mbReadAllCalendars(oClientInfo, oService, sMailaddress))
                {
                    // OriginalString returns the URL text the Uri was built from, not a normalized
                    // form.
                    sExchangeURL = oData.oExchangeURL.OriginalString;
                    return true;
                }
            }
            catch (ServiceRequestException e)
            {
                // Request failures and all other exceptions are reported with the same prefix plus
                // the exception message, and then false is returned.
                oClientInfo.oErrors.bAdd("Fehler bei Verbindungstest: " + e.Message);
            }
            catch (System.Exception e)
            {
                oClientInfo.oErrors.bAdd("Fehler bei Verbindungstest: " + e.Message);
            }
            return false;
        }

        public static string gsGetAutodiscoverUrl(ClientInfo oClientInfo, string sMailaddress, string sLoginname, string sPassword)
        {
            // Overload without tenant, client id or secret. The longer overload fills all three
            // from general properties.
            return gsGetAutodiscoverUrl(oClientInfo, sMailaddress, sLoginname, sPassword, null, null, null);
        }

        /// <summary>
        /// Resolves the server URL through Service.gsGetAutodiscoverUrl. The user data goes to it
        /// directly, not through goGetExchangeService, so the tenant, client id and secret
        /// fallbacks are repeated here. oPassword is not set on this path, only sPassword.
        /// </summary>
        public static string gsGetAutodiscoverUrl(ClientInfo oClientInfo, string sMailaddress, string sLoginname, string sPassword, string sTenantName, string sClientId, string sClientSecret)
        {
            //Exchange-Version holen
            ExchangeVersion eEWSVersion = goGetEWSVersion(oClientInfo);

            //Connectiondaten holen
            ExchangeUserData oData = new ExchangeUserData(eEWSVersion);
            oData.oClientInfo = oClientInfo;
            oData.sEmailAddress = sMailaddress;
            oData.sLoginname = sLoginname;
            oData.sPassword = sPassword;
            oData.sTenantName = sTenantName;
            oData.sClientId = sClientId;
            oData.sClientSecret = sClientSecret;

            if (oData.sTenantName.bIsNullOrEmpty())
            {
                oData.sTenantName = GeneralProperties.gsGetGeneralProperty(oClientInfo, "TenantName");
            }
            if (oData.sClientId.bIsNullOrEmpty())
            {
                oData.sClientId = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Client");
            }
            if (oData.sClientSecret.bIsNullOrEmpty())
            {
                oData.sClientSecret = gsDecryptPwd(GeneralProperties.gsGetGeneralProperty(oClientInfo, "ExchangeClientValue"));
            }

            string sExchangeURL = Service.gsGetAutodiscoverUrl(oData);

            return sExchangeURL;
        }

        /// <summary>
        /// Maps the configured version to an EWS ExchangeVersion. UseExchangeVersion2010_SP2
        /// overrides everything else. Otherwise ExchangeVersion "0" to "4" map in order to 2007
        /// SP1, 2010, 2010 SP1, 2010 SP2 and 2013. For example, "2" gives Exchange2010_SP1.
        /// </summary>
        public static ExchangeVersion goGetEWSVersion(ClientInfo oClientInfo)
                {
            if (GeneralProperties.gbGetGeneralProperty(oClientInfo, "UseExchangeVersion2010_SP2", false)) return ExchangeVersion.Exchange2010_SP2;
            switch (GeneralProperties.gsGetGeneralProperty(oClientInfo, "ExchangeVersion"))
            {
                case "0":
                        return ExchangeVersion.Exchange2007_SP1;
                case "1":
                    return ExchangeVersion.Exchange2010;
                case "2":
                    return ExchangeVersion.Exchange2010_SP1;
                case "3":
                    return ExchangeVersion.Exchange2010_SP2;
                case "4":
                    return ExchangeVersion.Exchange2013;
            }
            // Any other value, including an empty or unset property such as "7" or "", also gives
            // Exchange2013, the same result as "4".
            return ExchangeVersion.Exchange2013;
                }

        public static void gReadAllCalendars(ClientInfo oClientInfo, string sMailaddress, string sLoginname, string sLoginPassword)
        {
            // Overload without tenant, client id or secret. The connect step then takes all three
            // from general properties.
            gReadAllCalendars(oClientInfo, sMailaddress, sLoginname, sLoginPassword, null, null, null);
        }

        /// <summary>
        /// Refreshes the TdExchangeFolders rows with FolderType 'Calendars' for one mailbox. It
        /// deletes the existing rows, then inserts public calendar folders with isPublic=-1 and
        /// mailbox calendar folders with isPublic=0. It returns false for a null service or an
        /// address without a domain, and true otherwise. Exceptions from the mailbox search or the
        /// inserts reach the caller.
        /// </summary>
        private static bool mbReadAllCalendars(ClientInfo oClientInfo, ExchangeService oExchangeService, string sMailaddress)
        {
            if (oExchangeService == null) return false;
            string sDomainName = msGetDomainName(sMailaddress);
            if (string.IsNullOrEmpty(sDomainName)) return false;

            string sTableName = "TdExchangeFolders";


            //tdExchangeFolders für sMailadresse löschen
            QueryParams oParams = new QueryParams("Mailaddress", sMailaddress);
            // Deleting first makes this a full refresh. If a later step throws, only the rows
            // inserted before it remain for the address.
            DataMethods2.glDBDeletePQ(oClientInfo, sTableName, "Mailaddress=@Mailaddress AND FolderType='Calendars'", oParams);

            List<Folder> oFolders = new List<Folder>();

            // oGetAllFolders catches and logs its own errors. A failed public folder search
            // therefore leaves the list partial or empty, and the method goes on to the mailbox
            // folders.
            oGetAllFolders(oClientInfo, oExchangeService, oFolders);


            //Kalender-Container holen
            oParams.AddParamString("DomainName", sDomainName);
            foreach (Folder oExchangeFolder in oFolders)
            {
                // The runtime type is compared exactly, so only objects whose type is
                // CalendarFolder itself are stored.
                if (oExchangeFolder.GetType() == typeof(CalendarFolder))
                {
                    // @Mailaddress and @DomainName stay the same for every insert, while FolderId
                    // and DisplayName are set again for each folder on the shared oParams.
                    oParams.AddParamString("FolderId", oExchangeFolder.Id.ToString());
                    oParams.AddParamString("DisplayName", oExchangeFolder.DisplayName.ToString());
                    DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO TdExchangeFolders (DomainName,isPublic,FolderType,FolderID,PublicFolderName,Mailaddress) VALUES (@DomainName,-1,'Calendars',@FolderId,@DisplayName,@Mailaddress)", oParams);
                }
            }

            //Kalender des Postfachs holen
            FolderView oPublicCalendarView = new FolderView(int.MaxValue);
            // Deep traversal with an int.MaxValue page size asks for the whole folder tree below
            // the message folder root in one call. Besides the id, only the folder class and
            // display name are loaded.
            oPublicCalendarView.Traversal = FolderTraversal.Deep;
            oPublicCalendarView.PropertySet = new PropertySet(FolderSchema.FolderClass, FolderSchema.DisplayName);
            FindFoldersResults oPublicCalendarsResult = oExchangeService.FindFolders(WellKnownFolderName.MsgFolderRoot, oPublicCalendarView);
            foreach (Folder oExchangeFolder in oPublicCalendarsResult)
            {
                if (oExchangeFolder.GetType() == typeof(CalendarFolder))
                {
                    // Mailbox calendars are stored with isPublic=0, which sets them apart from the
                    // public folder rows inserted above.
                    oParams.AddParamString("FolderId", oExchangeFolder.Id.ToString());
                    oParams.AddParamString("DisplayName", oExchangeFolder.DisplayName.ToString());
                    DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO TdExchangeFolders (DomainName,isPublic,FolderType,FolderID,PublicFolderName,Mailaddress) VALUES (@DomainName,0,'Calendars',@FolderId,@DisplayName,@Mailaddress)", oParams);
                }
            }

            return true;
            }

        /// <summary>
        /// Wrapper that returns silently on a null service or an address without a domain. Request
        /// failures go to the error list, while all other exceptions go only to the system log. The
        /// caller gets no result either way.
        /// </summary>
        public static void gReadAllCalendars(ClientInfo oClientInfo, ExchangeService oExchangeService, string sMailaddress)
        {
            if (oExchangeService == null) return;
            string sDomainName = msGetDomainName(sMailaddress);
            if (string.IsNullOrEmpty(sDomainName)) return;
            try
            {
                mbReadAllCalendars(oClientInfo, oExchangeService, sMailaddress);
            }
            catch (ServiceRequestException e)
            {
                oClientInfo.oErrors.bAdd("Fehler bei Verbindung: " + e.Message);
            }
            catch(System.Exception e)
            {
                oClientInfo.LogSysEvent("gReadAllCalendars: " + e.Message);
            }
        }

        /// <summary>
        /// Full path from credentials. It prefers the per-domain URL, falls back to the global
        /// ExchangeURL, builds the user data and connects. If connecting fails, the service is null
        /// and the wrapper returns without touching the database.
        /// </summary>
        public static void gReadAllCalendars(ClientInfo oClientInfo, string sMailaddress, string sLoginname, string sLoginPassword, string sTenantName, string sClientId, string sClientSecret)
        {
            string sExchangeURL = gsGetExchangeURL(oClientInfo, sMailaddress);            
            if (string.IsNullOrEmpty(sExchangeURL)) sExchangeURL = gsGetExchangeURL(oClientInfo);
            ExchangeVersion eEWSVersion = goGetEWSVersion(oClientInfo);

            //Connectiondaten holen
            ExchangeUserData oData = new ExchangeUserData(eEWSVersion);
            oData.oClientInfo = oClientInfo;
            // With neither URL configured, sExchangeURL is empty and oExchangeURL stays null.
            if (sExchangeURL.Length > 0) oData.oExchangeURL = new Uri(sExchangeURL);
            oData.sEmailAddress = sMailaddress;
            oData.sLoginname = sLoginname;
            oData.sPassword = sLoginPassword;
            oData.sTenantName = sTenantName;
            oData.sClientId = sClientId;
            oData.sClientSecret = sClientSecret;

            ExchangeService oService = goGetExchangeService(oClientInfo, ref oData);
            gReadAllCalendars(oClientInfo, oService, sMailaddress);
        }

        /// <summary>
        /// Collects every folder below the public folders root, depth-first: each top-level folder
        /// is added, then its subtree. Any exception is logged and ends the walk, and whatever was
        /// collected so far stays in the list.
        /// </summary>
        private static void oGetAllFolders(ClientInfo oClientInfo, ExchangeService oExchangeService, List<Folder> oCompleteListOfFolderIds)
        {
            try
            {
            // Search all folders from the public folders root and any sub-container folders.
            FolderView oFolderView = new FolderView(int.MaxValue);                       
            // FolderView traverses shallowly by default, so this returns only direct children of
            // the root. The recursion below reaches deeper levels.
            FindFoldersResults oFolders = oExchangeService.FindFolders(WellKnownFolderName.PublicFoldersRoot, oFolderView);

            foreach (Folder oFolder in oFolders)
            {
                // Collect all the individual folder ids into the list and do a recursive call to get subfolders.
                oCompleteListOfFolderIds.Add(oFolder);
                oFindAllSubFolders(oExchangeService, oFolder.Id, oCompleteListOfFolderIds);
                }
        }
            catch(System.Exception e)
            {
                oClientInfo.LogSysEvent("oGetAllFolders: " + e.Message);
            }

        }

        /// <summary>
        /// Adds all direct children of the parent first, then descends into each one. For a public
        /// root with child A, where A has children B and C and B has child D, the list ends as A,
        /// B, C, D. This method has no catch, so errors propagate to oGetAllFolders.
        /// </summary>
        private static void oFindAllSubFolders(ExchangeService oExchangeService, FolderId oParentFolderId, List<Folder> oCompleteListOfFolderIds)
        {
            FolderView oFolderView = new FolderView(int.MaxValue);
            FindFoldersResults oFolders = oExchangeService.FindFolders(oParentFolderId, oFolderView);

            // Collect all the individual folder ids into the list and do a recursive call to get subfolders.
            oCompleteListOfFolderIds.AddRange(oFolders);
            foreach (Folder oFolder in oFolders)
                oFindAllSubFolders(oExchangeService, oFolder.Id, oCompleteListOfFolderIds);
        }


        /// <summary>
        /// Saves an address connection from the wizard. It reads the connection and address page
        /// XML from client values and rejects a second active 'All' or 'Favorites' address
        /// connection. It then inserts the row with the password and secret encrypted. On success
        /// it clears the mode and address values; any exception goes to the error list and false is
        /// returned.
        /// </summary>
        public static bool gbSaveAddressConfiguration(ClientInfo oClientInfo)
        {
            try
            {

                string sMode = ClientValues.gsGetClientValue(oClientInfo, "Wizard_ExchangeConfiguration_Mode", "");
                string sConnection = ClientValues.gsGetClientValue(oClientInfo, "Wizard_ExchangeConfiguration_Connection", "");
                string sAddress = ClientValues.gsGetClientValue(oClientInfo, "Wizard_ExchangeConfiguration_Addresses", "");


                //check for "all" or "favourits" synchronization
                string sSync = XmlFunctions.gsGetXMLText(sAddress, "//cboAddressSyncFromDorrador", "");
                // Only these two options are restricted. Any other value, including an empty one,
                // skips the duplicate check.
                if (sSync == "All" || sSync == "Favorites")
                {
                    //check for existing "all" and "favourites" synchronizations
                    if (DataMethods.gbDBExists(oClientInfo, "ExchangeConnectionID", "TdExchangeConnections", "InActive=0 AND AddressSyncFromDorrador IN ('All','Favorites') and SyncDataType='Addresses'", PublicEnums.wfEnumDataSources.wfDataSourceClient))
                    {
                        //there is just one location allowed to define! (it´s not possible to decide where to put the data!)
                        oClientInfo.oErrors.bAdd("Es darf nur eine Verbindung für Adressen mit \"Alle\" oder \"Favoriten\" aktiv sein.");
                        // Returns before any id is drawn or row written, adding a fixed error
                        // message.
                        return false;
                    }
                }


                // The id comes from the RecordID counter and is written explicitly into the row.
                int lExchangeConnectionID =  RecordID.glGetNextRecordID(oClientInfo, "tdExchangeConnections");

                // Passwort verschlüsseln
                string sClientSecret = XmlFunctions.gsGetXMLText(sConnection, "//txtClientSecret", "");
                // An empty secret is stored without the "$_$" prefix, so gsDecryptPwd later
                // returns it unchanged. The login password below, by contrast, is encrypted even
                // when empty.
                if (sClientSecret.bIsNotNullOrEmpty()) sClientSecret = gsEncryptPwd(sClientSecret);

                // Every text value goes through gs2Sql and the date through gsDateTime2Sql.
                // InActive is 0, so the new connection counts at once in gbHasAddressConnections
                // and in the duplicate check above. CreationUser is the current client user.
                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO TdExchangeConnections " +
                                "(ExchangeConnectionID,ConnectionDesc,Mailaddress,LoginPassword,OwnerUserInitial,InActive," +
                                "CreationDate,CreationUser,SyncDataType," +
                                "SyncDirection,AddressSyncFromDorrador,TransferPreviousItems,Loginname,TenantName,ClientId,ClientSecret)" +
                               " VALUES (" + lExchangeConnectionID.ToString() + "," +
                                          XmlFunctions.gsGetXMLText(sAddress, "//txtConnectionDesc", "").gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sConnection, "//txtMailaddress", "").gs2Sql() + "," +
                                          gsEncryptPwd(XmlFunctions.gsGetXMLText(sConnection, "//txtLoginPassword", "")).gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sAddress, "//cboOwnerUserInitial", "").gs2Sql() + "," +
                                          "0," +
                                          DataTools.gsDateTime2Sql(System.DateTime.Now) + "," +
                                          oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," +
                                          "'Addresses'," +
                                          XmlFunctions.gsGetXMLText(sAddress, "//cboSyncDirection", "").gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sAddress, "//cboAddressSyncFromDorrador", "").gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sAddress, "//chkTransferPreviousItems", "").gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sConnection, "//txtLoginname", "").gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sConnection, "//txtTenantName", "").gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sConnection, "//txtClient", "").gs2Sql() + "," +
                                          sClientSecret.gs2Sql() + ")");

                // Wizard_ExchangeConfiguration_Connection is left in place; only the mode and the
                // address page values are cleared.
                ClientValues.gbClearClientValue(oClientInfo, "Wizard_ExchangeConfiguration_Mode");
                ClientValues.gbClearClientValue(oClientInfo, "Wizard_ExchangeConfiguration_Addresses");

            }
            catch (System.Exception e)
            {
                oClientInfo.oErrors.bAdd(e.Message);
                return false;
            }
            return true;            
        }

        /// <summary>
        /// Follows the address save for a calendar connection, but without the 'All'/'Favorites'
        /// check. It also stores the chosen calendar folder id and ResourceID, and it clears the
        /// calendar page value instead of the address one.
        /// </summary>
        public static bool gbSaveCalendarConfiguration(ClientInfo oClientInfo)
        {
            try
            {
                string sMode = ClientValues.gsGetClientValue(oClientInfo, "Wizard_ExchangeConfiguration_Mode", "");
                string sConnection = ClientValues.gsGetClientValue(oClientInfo, "Wizard_ExchangeConfiguration_Connection", "");
                string sCalendar = ClientValues.gsGetClientValue(oClientInfo, "Wizard_ExchangeConfiguration_Calendar", "");

                int lExchangeConnectionID = RecordID.glGetNextRecordID(oClientInfo, "tdExchangeConnections");

                // Passwort verschlüsseln
                string sClientSecret = XmlFunctions.gsGetXMLText(sConnection, "//txtClientSecret", "");
                // The secret is encrypted only when present, as in the address save. Otherwise an
                // empty value is stored without the prefix.
                if (sClientSecret.bIsNotNullOrEmpty()) sClientSecret = gsEncryptPwd(sClientSecret);
                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO TdExchangeConnections " +
                                "(ExchangeConnectionID,ConnectionDesc,Mailaddress,LoginPassword,OwnerUserInitial,InActive," +
                                "CreationDate,CreationUser,SyncDataType," +
                                "SyncDirection,CalendarExchangeFolderID,ResourceID,TransferPreviousItems,Loginname,TenantName,ClientId,ClientSecret)" +
                               " VALUES (" + lExchangeConnectionID.ToString() + "," +
                                          XmlFunctions.gsGetXMLText(sCalendar, "//txtConnectionDesc", "").gs2Sql()+ "," +
                                          XmlFunctions.gsGetXMLText(sConnection, "//txtMailaddress", "").gs2Sql() + "," +
                                          gsEncryptPwd(XmlFunctions.gsGetXMLText(sConnection, "//txtLoginPassword", "")).gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sCalendar, "//cboOwnerUserInitial", "").gs2Sql() + "," +
                                          "0," +
                                          DataTools.gsDateTime2Sql(System.DateTime.Now) + "," +
                                          oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," +
                                          "'Calendar'," +
                                          XmlFunctions.gsGetXMLText(sCalendar, "//cboSyncDirection", "").gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sCalendar, "//cboCalendarExchangeFolderID", "").gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sCalendar, "//txtResourceID", "").gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sCalendar, "//chkTransferPreviousItems", "").gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sConnection, "//txtLoginname", "").gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sConnection, "//txtTenantName", "").gs2Sql() + "," +
                                          XmlFunctions.gsGetXMLText(sConnection, "//txtClient", "").gs2Sql() + "," +
                                          sClientSecret.gs2Sql() + ")");

                ClientValues.gbClearClientValue(oClientInfo, "Wizard_ExchangeConfiguration_Mode");
                ClientValues.gbClearClientValue(oClientInfo, "Wizard_ExchangeConfiguration_Calendar");
            }
            catch (System.Exception e)
            {
                oClientInfo.oErrors.bAdd(e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Prefixes the ciphertext with "$_$" so that gsDecryptPwd can recognise encrypted values
        /// and decrypt only those.
        /// </summary>
        public static string gsEncryptPwd(string sPwd)
        {
            return "$_$"+BasicFunctions.gsEncrypt(sPwd, sKey);
        }

        /// <summary>
        /// Only values starting with "$_$" are decrypted, after the prefix is stripped. Anything
        /// else, such as an empty string or a secret stored in plain form, is returned as given.
        /// </summary>
        public static string gsDecryptPwd(string sPwd)
        {
            if (StringFunctions.Left(sPwd, 3) == "$_$")
            {
                sPwd = StringFunctions.Mid(sPwd, 4);
                return BasicFunctions.gsDecrypt(sPwd, sKey);
            }
            else return sPwd;
        }

        /// <summary>
        /// Extracts the plain text of an item body. It tries TextBody first and ignores any
        /// exception from reading it. It then falls back to Body: HTML is converted to plain text
        /// and trimmed, and other text is returned as it is. With no text at all, it returns empty.
        /// </summary>
        internal static string msGetBodyText(Item oExchange)
        {
            try
            {
                if (oExchange.TextBody != null)
                    return oExchange.TextBody.Text;
            }
            catch
            {
            }
            try
            {
                if (oExchange.Body != null)
                {
                    if (oExchange.Body.BodyType == BodyType.HTML)
                        return oExchange.Body.Text.gsConvertHTML2Plain().Trim();
                    else if (oExchange.Body.Text != null)
                        return oExchange.Body.Text;
                }
            }
            catch(System.Exception e)
            {
                // An exception in the fallback is not thrown. Its message comes back as the body
                // text, so callers receive it in place of the content.
                return "Fehler aufgetreten:" + e.Message;
            }
            return string.Empty;
        }
    }
}
