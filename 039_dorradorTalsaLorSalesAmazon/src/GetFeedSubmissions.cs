/*
 * Brings the processing state of recent Amazon MWS feed submissions into the local protocol table
 * tdAmazonMWSProtocol and releases product rows tied to finished calls. gbInit must run first; it
 * fills the merchant, token and service fields used by every request. gbUpdateSubmissionStates
 * picks open submission IDs from the database and asks the service for their status. It passes
 * each returned info object to mbUpdateInfoObject. Further pages are fetched through
 * mbUpdateSubmissionStateNextToken, which calls itself until the service reports no more pages and
 * waits two seconds between recursive pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;


using MarketplaceWebService;
using MarketplaceWebService.Model;

namespace dorrador.TalsaLor.Sales.Amazon
{
    public class GetFeedSubmissions
    {
        #region Deklarationen

        /// <summary>
        /// Names the first-page operation. It serves as the throttling key in gbCallPossible and as
        /// part of the first-page log file path.
        /// </summary>
        private const string WEBSERVICE = "GetFeedSubmissionList";
        /// <summary>
        /// Used only in the log file path of next-token pages.
        /// </summary>
        private const string WEBSERVICENEXT = "GetFeedSubmissionListByNextToken";
 
        /// <summary>
        /// Internal marketplace key set by gbInit and used for throttling and log paths.
        /// </summary>
        private int mlMarketplaceID;
        private MarketplaceWebService.MarketplaceWebService moService;
        private MarketplaceWebServiceConfig moConfig;
        private IdList moMarketplaceIDList;
        private string msMerchantID;
        private string msAuthToken;
        private int mlMaxRecordCount;
        
        private Boolean mbIsTestMode = false; 
        /// <summary>
        /// Set from the Logging property; when non-zero, each page's response XML is written to a
        /// new file.
        /// </summary>
        private Boolean mbLogging = false;

        #endregion

        /// <summary>
        /// Builds the same configuration and client as the result fetcher. Returns false with a
        /// translated error on URL, user agent or client failures. Returns false without an error
        /// if the marketplace does not validate.
        /// </summary>
        public Boolean gbInit(Sys.Data.ClientInfo oClientInfo, int lMarketplaceID)
        {
            mlMarketplaceID = lMarketplaceID;

            //Protokollierung einstellen
            if (Tools.glGetAmazonProperty(oClientInfo, "MockSession") != 0) mbIsTestMode = true;
            mbLogging = Tools.glGetAmazonProperty(oClientInfo, "Logging", 0) != 0;

            // mlMarketplaceID is already set at this point even if validation fails.
            if (Tools.gbValidateMarketplace(oClientInfo, lMarketplaceID) == false) return false;
            
            // Datenbasis
            Sys.Data.Recordset rsData;
            rsData = Sys.Data.DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonMarketplaces", "MarketplaceID=" + lMarketplaceID.ToString(), "", "",
                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            moConfig = new MarketplaceWebServiceConfig();
            moConfig.WithServiceURL("https://mws-eu.amazonservices.com");

            if (moConfig.IsSetServiceURL() == false) {
                oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslate(oClientInfo, "Amazon MWS Url am Marktplatz nicht hinterlegt"));
                return false;
            }

            mlMaxRecordCount = Tools.glGetAmazonProperty(oClientInfo, "MaxProductRecordsPerFeed");

            // Get the required values from the database.
            // Replace with appropriate logic for your application.
            msMerchantID = Tools.gsGetSellerID(oClientInfo, lMarketplaceID);
            // The token is read in any case but is only added to requests when Tools.gbUseMWSToken
            // is true.
            msAuthToken = Tools.gsGetMWSToken(oClientInfo, lMarketplaceID);
            
            // Set the array of Marketplace IDs where relevant data is requested
            moMarketplaceIDList = new IdList();

            moMarketplaceIDList.Id.Add(rsData["AmazonMarketplaceID"].sValue);

            // In the service configuration step, you need to supply the Application Name and
            // Application Version to create a User Agent Header.
            try {
                // Runs before client creation because moConfig, with this header, is passed into
                // the client.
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
                // The mock service wins over both real variants. The token flag picks the shared
                // factory, and the fallback client uses the stored access and secret keys.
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
            // Only checks the first-page operation; next-token pages are not checked here.
            return Tools.gbNextCallPossible(oClientInfo, WEBSERVICE, "", mlMarketplaceID);
        }

        /// <summary>
        /// Returns true when nothing is open or all pages were processed. Returns false as soon as
        /// one info update reports false. Exceptions from the service calls are not caught here and
        /// reach the caller.
        /// </summary>
        public Boolean gbUpdateSubmissionStates(Sys.Data.ClientInfo oClientInfo)
        {
            GetFeedSubmissionListRequest oRequest = new GetFeedSubmissionListRequest();
            GetFeedSubmissionListResponse oResponse;
            GetFeedSubmissionListResult oResult;
            FeedSubmissionInfo oInfo;

            // filelogging
            string sFile;

            //89 Tage zurückschauen
            Sys.Data.ClientInfo _oClientInfo = oClientInfo;
            string _sFieldList="TOP 100 FeedSubmissionID";
            string _sTable="tdAmazonMWSProtocol";
            // Open means no SuccessTime and a non-empty FeedSubmissionID. CallTime must lie within
            // the last 89 days, with the cutoff converted to UTC before being formatted for SQL.
            string _sFilter="(SuccessTime is null or SuccessTime = '' ) and (FeedSubmissionID is not null and FeedSubmissionID <> '')  and CallTime > " +
                    Sys.Data.Extensions.gs2Sql(System.DateTime.Now.AddDays(-89).ToUniversalTime());
            // letzte 100 submissions die noch nicht in audatabase aktualisiert wurden
            Sys.Data.Recordset rsData = Sys.Data.DataMethods.grsGetDBRecordset(_oClientInfo, _sFieldList ,
                _sTable,
                _sFilter
                ,"",
                "CallID Desc",
                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);


            oRequest.WithMerchant(msMerchantID);
            if (Tools.gbUseMWSToken(oClientInfo))
            {
                oRequest.WithMWSAuthToken(msAuthToken);
            }

            // Returns before any service call, so an empty selection costs no request.
            if (rsData.EOF) { // nothing to do
                return true;
            }

            // Feed IDs anhängen
            oRequest.FeedSubmissionIdList = new IdList();
            // Each selected submission ID is added to the request, which limits the response to
            // these submissions.
            while (!rsData.EOF) {
                oRequest.FeedSubmissionIdList.Id.Add(rsData["FeedSubmissionID"].sValue);
                rsData.MoveNext();
            }
            
            // CALL!
            oResponse = moService.GetFeedSubmissionList(oRequest);

            oResult = oResponse.GetFeedSubmissionListResult;

            // all callids and success dates
            for (int i = 0; i <= oResult.FeedSubmissionInfo.Count - 1; i++) {
                oInfo = oResult.FeedSubmissionInfo[i];
                if (!mbUpdateInfoObject(oClientInfo, oInfo)) return false;
            }

            // Log
            if (mbLogging) {
                // The log file is written after the database updates, so the log only exists for
                // pages that were fully processed.
                sFile = Tools.gsGetNewResponseFilePath(oClientInfo, WEBSERVICE, "", mlMarketplaceID);
                File.WriteAllText(sFile, oResponse.ToXML());
            }

            // next?
            if (oResult.HasNext) return mbUpdateSubmissionStateNextToken(oClientInfo, oResult.NextToken);
            else return true;
        }

        /// <summary>
        /// Fetches one page by token, updates each entry and recurses while HasNext is set. Deep
        /// paging means one stack frame per page. Service exceptions are not caught.
        /// </summary>
        private Boolean mbUpdateSubmissionStateNextToken(Sys.Data.ClientInfo oClientInfo, string sNextToken)
        {
            GetFeedSubmissionListByNextTokenRequest oRequest = new GetFeedSubmissionListByNextTokenRequest();
            oRequest.WithMerchant(msMerchantID);
            oRequest.WithNextToken(sNextToken);

            if (Tools.gbUseMWSToken(oClientInfo))
            {
                oRequest.WithMWSAuthToken(msAuthToken);
            }

            GetFeedSubmissionListByNextTokenResponse oResponse =  moService.GetFeedSubmissionListByNextToken(oRequest);

            GetFeedSubmissionListByNextTokenResult oResult = oResponse.GetFeedSubmissionListByNextTokenResult;

            FeedSubmissionInfo oInfo;
            for (int i = 0; i <= oResult.FeedSubmissionInfo.Count - 1; i++) {
                oInfo = oResult.FeedSubmissionInfo[i];
                if (!mbUpdateInfoObject(oClientInfo, oInfo)) return false;
            }

            // Log
            if (mbLogging) {
                string sFile = Tools.gsGetNewResponseFilePath(oClientInfo, WEBSERVICENEXT, "", mlMarketplaceID);
                File.WriteAllText(sFile, oResponse.ToXML());
            }

            // next?            
            if (oResult.HasNext) {
                // Pauses two seconds between next-token requests to space out service calls.
                Thread.Sleep(2000); // throttling
                return mbUpdateSubmissionStateNextToken(oClientInfo, oResult.NextToken);
            }
            else return true;
        }

        /// <summary>
        /// Looks up the protocol row by FeedSubmissionID and copies the completion date and
        /// processing status onto it when the service supplied them. It returns true whether or not
        /// a row was found or an update ran.
        /// </summary>
        private bool mbUpdateInfoObject(Sys.Data.ClientInfo oClientInfo, FeedSubmissionInfo oInfo)
        {
            string sSql;

            Sys.Data.ClientInfo _oClientInfo = oClientInfo;
            string _sFieldList = "CallID,SuccessTime,ProcessingStatus,CallTime";
            string _sTable = "tdAmazonMWSProtocol";
            string _sFilter = "FeedSubmissionID=" + Sys.Data.DataTools.gsStr2Sql(oInfo.FeedSubmissionId);
            // If several rows share the submission ID, only the first one the recordset returns is
            // updated.
            Sys.Data.Recordset rsData = Sys.Data.DataMethods.grsGetDBRecordset(_oClientInfo, _sFieldList,
                _sTable,
                _sFilter
                , "",
                "",
                dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            if (!rsData.EOF) {
                dorrador.Sys.Tools.DynamicObject oObject = new dorrador.Sys.Tools.DynamicObject();
                // The dynamic object starts as a copy of the row, so the update expression below
                // can compare the changed properties against rsData.
                Sys.Data.DynamicObjectTools.gbInit(oObject, rsData);

                if (oInfo.IsSetCompletedProcessingDate()) oObject.set_Prop("SuccessTime", oInfo.CompletedProcessingDate);
                if (oInfo.IsSetFeedProcessingStatus()) oObject.set_Prop("ProcessingStatus", oInfo.FeedProcessingStatus);

                sSql = "";
                // Builds an update expression from the values that differ from rsData, keyed by
                // CallID. An empty expression means nothing changed, so no update and no product
                // release happens.
                Sys.Data.DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oObject, rsData, "CallID", ref sSql);

                if (!string.IsNullOrEmpty(sSql)) {
                    Sys.Data.DataMethods2.glDBUpdate(oClientInfo, _sTable, sSql, "CallID=" + rsData["CallID"].lValue.ToString());

                    // Update der Marketplace ActiveCallID IDs löschen falls fehlerhaft.
                    if (oInfo.FeedProcessingStatus== "_DONE_" || oInfo.FeedProcessingStatus == "_CANCELLED_") {
                        try {
                            // Both product updates run in one transaction, so either both apply
                            // or, on any exception, both are rolled back.
                            oClientInfo.oDataConn.gbBeginTrans(oClientInfo);
                            // Frees products that point at this call and stamps LastSubmit with
                            // the call's CallTime.
                            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts", "ActiveCallID=NULL,LastSubmit=" +
                                Sys.Data.DataTools.gsDateTime2Sql(rsData["CallTime"].dtValue), "ActiveCallID=" + rsData["CallID"].lValue.ToString());

                            // Also frees products whose ActiveCallID points at no existing
                            // protocol row, using the same CallTime from this call's row.
                            Sys.Data.DataMethods2.glDBUpdate(oClientInfo, "tdAmazonMarketplaceProducts", 
                                "ActiveCallID=NULL,LastSubmit=" +
                                Sys.Data.DataTools.gsDateTime2Sql(rsData["CallTime"].dtValue),
                                "tdAmazonMarketplaceProducts AS amp LEFT JOIN tdAmazonMWSProtocol AS prot ON prot.CallID = amp.ActiveCallID",
                                "prot.CallID is null and amp.ActiveCallID is not null"
                                );
                            oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                        }
                        catch {
                            // The rollback is the only handling; the exception is not logged or
                            // passed on, and the method still returns true.
                            oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        }
                    }
                }
            }

            return true;
        }

    }
}
