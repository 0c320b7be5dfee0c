/*
 * Fetches the processing report of one Amazon MWS feed submission, stores it in a local response
 * file, records the call in tdAmazonMWSProtocol and returns the report's results as an
 * HTML-formatted message. gbInit must run first: it reads the marketplace settings and credentials
 * into fields and builds the service client that gsGetResult uses. gbCallPossible asks Tools
 * whether the service may be called again for this marketplace. gsGetResult then looks up the
 * submission ID by call ID, downloads the report into a file, writes a protocol row and parses the
 * file's ProcessingReport.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using MarketplaceWebService;
using MarketplaceWebService.Model;

namespace dorrador.TalsaLor.Sales.Amazon
{
    public class GetFeedSubmissionResult
    {
        #region Deklarationen

        /// <summary>
        /// Service name used three ways: as the throttling key in gbCallPossible, as part of the
        /// response file path, and as the WebServiceType stored in the protocol row.
        /// </summary>
        private const string WEBSERVICE = "GetFeedSubmissionResult";
 
        /// <summary>
        /// Internal marketplace key set by gbInit, which gbCallPossible, the response file path and
        /// the protocol insert all rely on.
        /// </summary>
        private int mlMarketplaceID;
        private MarketplaceWebService.MarketplaceWebService moService;
        private MarketplaceWebServiceConfig moConfig;
        private IdList moMarketplaceIDList;
        private string msMerchantID;
        private string msAuthToken;
        private int mlMaxRecordCount;
        
        /// <summary>
        /// Set when the MockSession property is non-zero; gbInit then builds the mock service
        /// instead of a real client.
        /// </summary>
        private Boolean mbIsTestMode = false; 
        private Boolean mbLogging = false;

        #endregion

        /// <summary>
        /// Returns false and adds a translated error to oClientInfo.oErrors when the URL check, the
        /// user agent header or client creation fails. Returns false with no error added when
        /// marketplace validation fails. Returns true only after moService has been created.
        /// </summary>
        public Boolean gbInit(Sys.Data.ClientInfo oClientInfo, int lMarketplaceID)
        {
            // Stored before validation, so the field holds the new ID even when gbInit returns
            // false.
            mlMarketplaceID = lMarketplaceID;

            //Protokollierung einstellen
            if (Tools.glGetAmazonProperty(oClientInfo, "MockSession") != 0) mbIsTestMode = true;
            mbLogging = Tools.glGetAmazonProperty(oClientInfo, "Logging", 0) != 0;

            if (Tools.gbValidateMarketplace(oClientInfo, lMarketplaceID) == false) return false;

            // Datenbasis
            Sys.Data.Recordset rsData;
            // Loads the marketplace row for the filter built from the ID, e.g. 5 gives
            // "MarketplaceID=5"; its AmazonMarketplaceID column is read further down.
            rsData = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonMarketplaces", "MarketplaceID=" + lMarketplaceID.ToString(), "", "",
                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            moConfig = new MarketplaceWebServiceConfig();
            moConfig.WithServiceURL("https://mws-eu.amazonservices.com");

            // The URL is set just above, so this guard only fails if the config does not keep it.
            if (moConfig.IsSetServiceURL() == false) {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Amazon MWS Url am Marktplatz nicht hinterlegt"));
                return false;
            }

            mlMaxRecordCount = Tools.glGetAmazonProperty(oClientInfo, "MaxProductRecordsPerFeed");

            // Get the required values from the database.
            // Replace with appropriate logic for your application.
            msMerchantID = Tools.gsGetSellerID(oClientInfo, lMarketplaceID);
            // Seller ID and MWS auth token are kept for every request; the token is sent only when
            // Tools.gbUseMWSToken is true.
            msAuthToken = Tools.gsGetMWSToken(oClientInfo, lMarketplaceID);

            // Set the array of Marketplace IDs where relevant data is requested
            moMarketplaceIDList = new IdList();

            // Uses the marketplace ID as stored in tdAmazonMarketplaces, not the internal
            // lMarketplaceID.
            moMarketplaceIDList.Id.Add(rsData["AmazonMarketplaceID"].sValue);

            // In the service configuration step, you need to supply the Application Name and
            // Application Version to create a User Agent Header.
            try {
                // Must run before the client is created, because the client receives moConfig with
                // this header already set.
                moConfig.SetUserAgentHeader(
                        Tools.gsGetAmazonProperty(oClientInfo, "ApplicationName"),
                        Tools.gsGetAmazonProperty(oClientInfo, "ApplicationVersion"),
                        "VB");
            }
            catch (Exception oEx) {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Amazon MWS UserAgentHeader konnte nicht erzeugt werden") + ": " + oEx.Message);
                return false;
            }

            // Create the client for MarketplaceWebService by supplying AWSAccessKeyId,
            // AWSSecretAccessKey, the Application Name, Application Version and the service configuration.
            try {
                // The mock session takes priority. Otherwise the token flag chooses between the
                // shared Service factory and a client built from the stored access and secret
                // keys.
                if (mbIsTestMode)
                    moService = new MarketplaceWebService.Mock.MarketplaceWebServiceMock();
                else if (Tools.gbUseMWSToken(oClientInfo)) {
                    moService = Service.goCreateAmazonWebService(oClientInfo, 
                        Tools.gsGetAmazonProperty(oClientInfo, "ApplicationName"),
                        Tools.gsGetAmazonProperty(oClientInfo, "ApplicationVersion"),
                        moConfig);
                } else {
                    moService = new MarketplaceWebServiceClient(
                        Tools.gsGetAccessKey(oClientInfo, lMarketplaceID),
                        Tools.gsGetSecretKey(oClientInfo, lMarketplaceID),
                        Tools.gsGetAmazonProperty(oClientInfo, "ApplicationName"),
                        Tools.gsGetAmazonProperty(oClientInfo, "ApplicationVersion"),
                        moConfig);
                }
            }
            catch (Exception oEx) {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Amazon MWS WebServiceClient konnte nicht erzeugt werden") + ": " + oEx.Message);
                return false;
            }

            return true;
        }

        public Boolean gbCallPossible(Sys.Data.ClientInfo oClientInfo)
        {
            // Delegates to the shared throttling check, keyed by this service name, no sub-key and
            // the marketplace.
            return Tools.gbNextCallPossible(oClientInfo, WEBSERVICE, "", mlMarketplaceID);
        }

        /// <summary>
        /// lCallID identifies the protocol row of the earlier feed submission. Returns the
        /// translated "unknown feed call" text when that row has no FeedSubmissionID, an empty
        /// string when the service call throws, and otherwise the formatted results, which are
        /// empty if the file is not loadable XML.
        /// </summary>
        public string gsGetResult(Sys.Data.ClientInfo oClientInfo, int lCallID)
        {
            GetFeedSubmissionResultRequest oRequest = new GetFeedSubmissionResultRequest();
            GetFeedSubmissionResultResponse oResponse = new GetFeedSubmissionResultResponse();
            GetFeedSubmissionResultResult oResult = new GetFeedSubmissionResultResult();

            string sFile="";

            string sFeedSubmissionID;

            string sMessage = "";

            // The submission ID comes from the protocol row written when the feed was sent.
            sFeedSubmissionID = Sys.Data.DataMethods.gsGetDBValue(oClientInfo, "FeedSubmissionID", "tdAmazonMWSProtocol", "CallID=" + lCallID.ToString(), "",
                Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (string.IsNullOrEmpty(sFeedSubmissionID)) return Sys.Main.Dictionary.gsTranslate(oClientInfo, "unbekannter Feedaufruf");

            // A new file path is created per call; OpenOrCreate lets the stream be handed to the
            // request, which writes the report into it.
            sFile = Tools.gsGetNewResponseFilePath(oClientInfo, WEBSERVICE, "", mlMarketplaceID);

            FileStream oStream = new FileStream(sFile, FileMode.OpenOrCreate);

            oRequest.WithMerchant(msMerchantID);
            if (Tools.gbUseMWSToken(oClientInfo))
            {
                oRequest.WithMWSAuthToken(msAuthToken);
            }
            oRequest.WithFeedSubmissionId(sFeedSubmissionID);
            // The response body goes into oStream rather than into the response object, so the
            // report is read back from sFile later.
            oRequest.WithFeedSubmissionResult(oStream);

            try {
                oResponse = moService.GetFeedSubmissionResult(oRequest);
                oResult = oResponse.GetFeedSubmissionResultResult;
            }
            catch (Exception oErrr) {
                // Failures are only logged to the system event log; no protocol row is written and
                // no message is built.
                oClientInfo.LogSysEvent("Expection: " + oErrr.Message);
                return "";
            }


            // Closed before the insert and the XML load so the downloaded content is on disk when
            // sFile is read.
            oStream.Close();

            // save call and results
            string sSql;

            // insert/update protokolloffer
            sSql = "INSERT INTO tdAmazonMWSProtocol(CallID,AmazonRequestID,FeedSubmissionID,CallTime,SubmitTime,WebServiceType,FeedType,ProcessingStatus,IsManuallyCalled,LogSendFile,LogReceiveFile,MarketplaceID)" +
                "VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$,$10$,$11$,$12$)";

            // Each placeholder is replaced in turn. The new row gets a fresh CallID, the request
            // ID of this response, the current time as CallTime, and sFile as LogReceiveFile; the
            // submission ID, submit time, feed type and status columns stay NULL.
            sSql = Sys.Tools.StringFunctions.Replace(sSql, "$1$", Sys.Data.RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSProtocol"), true);
            sSql = Sys.Tools.StringFunctions.Replace(sSql, "$2$", Sys.Data.DataTools.gsStr2Sql(oResponse.ResponseMetadata.RequestId), true);
            sSql = Sys.Tools.StringFunctions.Replace(sSql, "$3$", "NULL", true);
            sSql = Sys.Tools.StringFunctions.Replace(sSql, "$4$", Sys.Data.DataTools.gsDateTime2Sql(DateTime.Now), true);
            sSql = Sys.Tools.StringFunctions.Replace(sSql, "$5$", "NULL", true);
            sSql = Sys.Tools.StringFunctions.Replace(sSql, "$6$", Sys.Data.DataTools.gsStr2Sql(WEBSERVICE), true);
            sSql = Sys.Tools.StringFunctions.Replace(sSql, "$7$", "NULL", true);
            sSql = Sys.Tools.StringFunctions.Replace(sSql, "$8$", "NULL", true);
            // IsManuallyCalled is written as -1.
            sSql = Sys.Tools.StringFunctions.Replace(sSql, "$9$", -1, true);
            sSql = Sys.Tools.StringFunctions.Replace(sSql, "$10$", "NULL", true);
            sSql = Sys.Tools.StringFunctions.Replace(sSql, "$11$", Sys.Data.DataTools.gsStr2Sql(sFile), true);
            sSql = Sys.Tools.StringFunctions.Replace(sSql, "$12$", mlMarketplaceID, true);

            // Insert errors are swallowed, so the report is still parsed and returned when logging
            // to the protocol table fails.
            try { Sys.Data.DataMethods2.glDBExecute(oClientInfo, sSql); }
            catch { }

            // message auslesen
            Sys.Xml.XmlDocument oXMLResults = new Sys.Xml.XmlDocument();

            // When the file cannot be loaded as XML, sMessage stays empty and is returned as is.
            if (oXMLResults.load(sFile) == true) {
                Sys.Xml.XmlNode oMessage=oXMLResults.selectSingleNode("//*/Message");

                // Only direct children of ProcessingReport named Result are used; other children,
                // such as summary nodes, are skipped.
                foreach (Sys.Xml.XmlNode oChild in oMessage.selectSingleNode("ProcessingReport").childNodes()) {
                    if (oChild.nodeName=="Result") {
                        // The separator goes only before the second and later results. Two results
                        // give "Result: A<br>Code: 1<br>Beschreibung: x<br><br>Result: B…".
                        if (!string.IsNullOrEmpty(sMessage)) sMessage += "<br><br>";
                        sMessage += "Result: " + oChild.selectSingleNode("ResultCode").text + "<br>";
                        sMessage += "Code: " + oChild.selectSingleNode("ResultMessageCode").text + "<br>";
                        sMessage += "Beschreibung: " + oChild.selectSingleNode("ResultDescription").text;
                    }
                }
            }
            
            // The text contains HTML line breaks.
            return sMessage;
        }
    }   
}
