/*
 * Builds an XML feed, sends it to Amazon MWS SubmitFeed for one marketplace, and logs the
 * submission in tdAmazonMWSProtocol. Derived classes supply the feed type, the record counts and
 * the XML document. gbInit must run first: it stores the marketplace, reads its row, sets up the
 * MWS config, seller ID and optional auth token, and creates a mock or real client.
 * gbGenerateRequest then checks call timing, writes and streams the feed, saves the response,
 * optionally deletes both files, and inserts a protocol row. Failures add translated messages to
 * oClientInfo.oErrors and return false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using MarketplaceWebService;
using MarketplaceWebService.Model;
using dorrador.Sys.Xml;
using dorrador.Sys.Data;
using dorrador.Sys.Main;

namespace dorrador.TalsaLor.Sales.Amazon
{
    using dorrador.Sys.Data;
    using dorrador.Sys.Main;
    using dorrador.Sys.Tools;
    using dorrador.Sys.Xml;

    public abstract class AbstractSubmitFeed
    {
        /// <summary>
        /// Service name used as the key for call-timing checks, request and response file paths,
        /// and the protocol row.
        /// </summary>
        private const String WEBSERVICE = "SubmitFeed";

        private Int32 mlMarketplaceID;
        /// <summary>
        /// Set by gbInit and exposed through bIsManually; gbGenerateRequest takes its own manual
        /// flag as a parameter.
        /// </summary>
        private Boolean mbIsManually;

        private MarketplaceWebService.MarketplaceWebService moService;
        private MarketplaceWebServiceConfig moConfig;
        /// <summary>
        /// Holds the one Amazon marketplace ID string read from tdAmazonMarketplaces in gbInit, and
        /// is attached to every request.
        /// </summary>
        private IdList moMarketplaceIDList;

        private String msMerchantID;
        private String msAuthToken;

        /// <summary>
        /// Read from the MaxProductRecordsPerFeed property in gbInit and only exposed through
        /// lMaxRecordCount here.
        /// </summary>
        private Int32 mlMaxRecordCount;

        private Boolean mbIsTestMode = false;

        public abstract String FEEDTYPE { get; }

        public abstract Int32 glGetRecordsToUpdate(ClientInfo oClientInfo);

        public abstract Int32 glGetAllRecords(ClientInfo oClientInfo);

        /// <summary>
        /// lNewCallID is a tdAmazonMWSProtocol record ID from gbGenerateRequest, or 0 from
        /// goGetXmlDocument; a null result makes gbGenerateRequest return false before anything is
        /// written or sent.
        /// </summary>
        protected abstract XmlDocument moCreateXmlDocument(ClientInfo oClientInfo, Int32 lNewCallID, Boolean bWithActiveEntry = true, Boolean bFlagAsUpdated = false);

        protected AbstractSubmitFeed() { }

        public Int32 MarketplaceID { get { return mlMarketplaceID; } }

        /// <summary>
        /// Maximale Anzahl Produkte/Datensätze in einem Feed gemäß Konfiguration
        /// </summary>
        public Int32 lMaxRecordCount { get { return mlMaxRecordCount; } }

        /// <summary>
        /// Flag, ob der Service im Manual-Modus aufgerufen wird
        /// Verhindert bei manuellen Aktionen, dass ein Funktionsaufruf nicht möglich wird, weil der letzte WS-Aufruf noch frisch ist.
        /// </summary>
        public Boolean bIsManually { get { return mbIsManually; } }

        /// <summary>
        /// Fields are assigned step by step, so a false return can leave the marketplace ID, config
        /// or seller ID set from this call.
        /// </summary>
        public Boolean gbInit(ClientInfo oClientInfo, Int32 lMarketplaceID, Boolean bIsManually)
        {
            mlMarketplaceID = lMarketplaceID;
            mbIsManually = bIsManually;

            // Any nonzero MockSession value makes the service creation below use the mock client
            // instead of a real one.
            if (Tools.glGetAmazonProperty(oClientInfo, "MockSession") != 0)
                mbIsTestMode = true;

            // Returns false without adding a message here, so any error text must come from the
            // validation itself.
            if (!Tools.gbValidateMarketplace(oClientInfo, lMarketplaceID))
                return false;

            // Only the AmazonMarketplaceID column of this row is used, as the marketplace ID on
            // each request.
            Recordset rsTemp = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonMarketplaces", "MarketplaceID=" + lMarketplaceID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            moConfig = new MarketplaceWebServiceConfig();

            // The service URL is the EU MWS endpoint; the check below adds an error and stops if
            // no URL is set on the config.
            moConfig.WithServiceURL("https://mws-eu.amazonservices.com");
            if(!moConfig.IsSetServiceURL())
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Amazon MWS Url am Marktplatz nicht hinterlegt"));

                return false;
            }

            mlMaxRecordCount = Tools.glGetAmazonProperty(oClientInfo, "MaxProductRecordsPerFeed");

            msMerchantID = Tools.gsGetSellerID(oClientInfo, lMarketplaceID);
            // AuthToken for Registered sellers
            if (Tools.gbUseMWSToken(oClientInfo))
            {
                // Without token mode msAuthToken is not assigned, and gbGenerateRequest attaches
                // it only under the same condition.
                msAuthToken = Tools.gsGetMWSToken(oClientInfo, lMarketplaceID);
            }

            moMarketplaceIDList = new IdList();
            moMarketplaceIDList.Id.Add(rsTemp["AmazonMarketplaceID"].sValue);

            try
            {
                // The user agent is built from the ApplicationName and ApplicationVersion
                // properties with "VB" as the language part; any exception message is appended to
                // the error text.
                moConfig.SetUserAgentHeader(
                        Tools.gsGetAmazonProperty(oClientInfo, "ApplicationName"),
                        Tools.gsGetAmazonProperty(oClientInfo, "ApplicationVersion"),
                        "VB"
                                    );
            }
            catch(Exception oException)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Amazon MWS UserAgentHeader konnte nicht erzeugt werden") + ": " + oException.Message);

                return false;
            }

            try
            {
                /* Customize the service object (optional) */
                if (mbIsTestMode)
                    moService = new MarketplaceWebService.Mock.MarketplaceWebServiceMock();
                else
                {
                    // Token mode delegates client creation to Service.goCreateAmazonWebService;
                    // otherwise the marketplace's access and secret keys are passed to the client
                    // directly.
                    if (Tools.gbUseMWSToken(oClientInfo))
                    {
                        moService = Service.goCreateAmazonWebService(oClientInfo, Tools.gsGetAmazonProperty(oClientInfo, "ApplicationName"), Tools.gsGetAmazonProperty(oClientInfo, "ApplicationVersion"), moConfig);
                    }
                    else
                    {
                        
                        moService = new MarketplaceWebService.MarketplaceWebServiceClient(Tools.gsGetAccessKey(oClientInfo, lMarketplaceID),
                                                                                      Tools.gsGetSecretKey(oClientInfo, lMarketplaceID),
                                                                                      Tools.gsGetAmazonProperty(oClientInfo, "ApplicationName"),
                                                                                      Tools.gsGetAmazonProperty(oClientInfo, "ApplicationVersion"),
                                                                                      moConfig);
                    }
                }
            }
            catch(Exception oException)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Amazon MWS WebServiceClient konnte nicht erzeugt werden") + ": " + oException.Message);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Asks Tools whether this service, feed type and marketplace may be called now, without
        /// building or sending anything.
        /// </summary>
        public Boolean gbCallPossible(ClientInfo oClientInfo)
        {
            return Tools.gbNextCallPossible(oClientInfo, WEBSERVICE, this.FEEDTYPE, mlMarketplaceID);
        }

        public Boolean gbGenerateRequest(ClientInfo oClientInfo, Boolean bIsManually)
        {
            // A manual call skips the timing check so a recent automatic call cannot block it.
            if (!bIsManually && !Tools.gbNextCallPossible(oClientInfo, WEBSERVICE, this.FEEDTYPE, mlMarketplaceID))
                return false;

            XmlDocument oXml;

            String sFilePath;
            String sFilePathResponse;
            SubmitFeedRequest oRequest;
            SubmitFeedResponse response;
            SubmitFeedResult sfr;
            FeedSubmissionInfo submissionInfo;
            DateTime dtSubmitDate;

            Int32 lAmazonProtocolID = RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSProtocol");

            // Logging defaults to 0 here, so the request and response files are deleted unless the
            // property is nonzero.
            Boolean bSaveFiles = Tools.glGetAmazonProperty(oClientInfo, "Logging", 0) != 0;

            sFilePath = Tools.gsGetNewRequestFilePath(oClientInfo, WEBSERVICE, this.FEEDTYPE, mlMarketplaceID);
            if (String.IsNullOrEmpty(sFilePath))
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Dateipfad für Upload nicht konfiguriert"));
                return false;
            }

            // Asks the derived class for active entries and to flag them as updated, tagged with
            // the new protocol ID.
            oXml = this.moCreateXmlDocument(oClientInfo, lAmazonProtocolID, true, true);
            if (oXml == null)
                return false;

            dtSubmitDate = DateTime.Now;

            // Write FeedContent to a temp file!
            System.IO.File.WriteAllText(sFilePath, oXml.xml, new System.Text.UTF8Encoding());
            // The written file is reopened as the request stream; it stays open through SubmitFeed
            // and is disposed only after the response file is written.
            System.IO.FileStream fs = System.IO.File.Open(sFilePath, System.IO.FileMode.Open);

            // Create the request object with the values that are non sensitive, and wont be changing per submit feed call
            oRequest = new SubmitFeedRequest();

            oRequest.WithMarketplaceIdList(moMarketplaceIDList);
            oRequest.WithMerchant(msMerchantID);
            oRequest.WithFeedContent(fs);
            if (Tools.gbUseMWSToken(oClientInfo))
            {
                oRequest.WithMWSAuthToken(msAuthToken);
            }
            // Computing the MD5 reads the stream to its end, so the position is reset to 0 next or
            // SubmitFeed would send no content.
            oRequest.WithContentMD5(MarketplaceWebServiceClient.CalculateContentMD5(oRequest.FeedContent));
            oRequest.FeedContent.Position = 0;

            //calling the AbstractSubmitFeed FeedType Generator and setting the Request Parameter AmazonConnector.FeedType - SubmitFeedRequest.FeedType - SubmitFeed.FeedType Required
            oRequest.WithFeedType(this.FEEDTYPE);

            // Make the call to Amazon
            response = moService.SubmitFeed(oRequest);

            // The response XML goes to a separate file, so both sides of the call can be kept when
            // logging is on.
            sFilePathResponse = Tools.gsGetNewResponseFilePath(oClientInfo, WEBSERVICE, this.FEEDTYPE, mlMarketplaceID);
            System.IO.File.WriteAllText(sFilePathResponse, response.ToXML());

            fs.Dispose();

            sfr = response.SubmitFeedResult;
            submissionInfo = sfr.FeedSubmissionInfo;

            // Replaces the local timestamp taken before the upload with the submitted date Amazon
            // returns.
            dtSubmitDate = DataTypeFunctions.gdtCDate(submissionInfo.SubmittedDate);

            // Wenn keine Logs angefordert, lösche die erzeugten Files
            if (!bSaveFiles)
            {
                // Delete failures are swallowed; a path is cleared only after a successful delete,
                // so the protocol row keeps the path of any file still on disk.
                try
                {
                    System.IO.File.Delete(sFilePath);
                    sFilePath = "";
                }
                catch { }

                try
                {
                    System.IO.File.Delete(sFilePathResponse);
                    sFilePathResponse = "";
                }
                catch { }
            }

            // Records the call with the file paths, or empty strings for deleted files.
            mInsertAmazonProtocol(oClientInfo, response, sFilePath, sFilePathResponse, mlMarketplaceID, WEBSERVICE, this.FEEDTYPE);

            return true;
        }

        /// <summary>
        /// liefert das abstract generierte, abgeleitete Dokument zu Verwendung im Debug-Modus, 
        /// ohne die Daten an Amazon zu versenden bzw. im Produktivbetrieb einen Datenabgleich vorzunehmen
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="bFlagAsUpdated"></param>
        /// <returns></returns>
        public XmlDocument goGetXmlDocument(ClientInfo oClientInfo, Boolean bFlagAsUpdated)
        {
            // Passes call ID 0 and no active entries, and sends nothing to Amazon.
            XmlDocument document = this.moCreateXmlDocument(oClientInfo, 0, false, bFlagAsUpdated);
            return document;
        }

        [CLSCompliant(false)]
        public static void mInsertAmazonProtocol(ClientInfo oClientInfo, SubmitFeedResponse oSubmitResponse, String sRequestFile, String sResponseFile, Int32 lMarketplaceID, String sWebService, String sFeedType)
        {
            // Placeholders are replaced as text; the closing dollar sign keeps $1$ from matching
            // inside $10$, $11$ or $12$. String values go through gsStr2Sql, while numbers are
            // inserted directly.
            String sSql = "INSERT INTO tdAmazonMWSProtocol(CallID,AmazonRequestID,FeedSubmissionID,CallTime,SubmitTime,WebServiceType,FeedType,ProcessingStatus,IsManuallyCalled,LogSendFile,LogReceiveFile,MarketplaceID)" +
                "VALUES($1$,$2$,$3$,$4$,$5$,$6$,$7$,$8$,$9$,$10$,$11$,$12$)";

            // Draws its own new record ID for CallID, separate from the one gbGenerateRequest
            // passed to the document builder.
            sSql = StringFunctions.Replace(sSql, "$1$", RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSProtocol"), true);
            sSql = StringFunctions.Replace(sSql, "$2$", DataTools.gsStr2Sql(oSubmitResponse.ResponseMetadata.RequestId), true);
            sSql = StringFunctions.Replace(sSql, "$3$", DataTools.gsStr2Sql(oSubmitResponse.SubmitFeedResult.FeedSubmissionInfo.FeedSubmissionId), true);
            sSql = StringFunctions.Replace(sSql, "$4$", DataTools.gsDateTime2Sql(DateTime.Now), true);
            sSql = StringFunctions.Replace(sSql, "$5$", DataTools.gsDateTime2Sql(DataTypeFunctions.gdtCDate(oSubmitResponse.SubmitFeedResult.FeedSubmissionInfo.SubmittedDate)), true);
            sSql = StringFunctions.Replace(sSql, "$6$", DataTools.gsStr2Sql(sWebService), true);
            sSql = StringFunctions.Replace(sSql, "$7$", DataTools.gsStr2Sql(sFeedType), true);
            sSql = StringFunctions.Replace(sSql, "$8$", DataTools.gsStr2Sql(oSubmitResponse.SubmitFeedResult.FeedSubmissionInfo.FeedProcessingStatus), true);
            sSql = StringFunctions.Replace(sSql, "$9$", 0, true);
            sSql = StringFunctions.Replace(sSql, "$10$", DataTools.gsStr2Sql(sRequestFile), true);
            sSql = StringFunctions.Replace(sSql, "$11$", DataTools.gsStr2Sql(sResponseFile), true);
            sSql = StringFunctions.Replace(sSql, "$12$", lMarketplaceID, true);

            try
            {
                // A failed insert only adds an error message and is not rethrown, so
                // gbGenerateRequest still returns true.
                DataMethods2.glDBExecute(oClientInfo, sSql);
            }
            catch (Exception oException)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Einfügen in das MWS Protocol") + ": " + oException.Message);
            }
        }
    }
}
