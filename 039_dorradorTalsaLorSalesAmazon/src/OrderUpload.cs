/*
 * Uploads invoice PDFs for Amazon orders as VAT invoice feeds, one order per call. gbInit must run
 * first: it stores the marketplace ID and builds the service client, merchant ID, optional auth
 * token and marketplace ID list that gbGenerateRequest uses. gbOrderUploadPrepare copies the
 * orders returned by Tools.grsAmazonUploadOrders into tdAmazonOrdersUpload as pending rows.
 * gbGenerateRequest then takes one pending row (UploadState 0), builds its PDF and metadata feed
 * options, and submits them. It writes the response file and protocol entry, and sets UploadState
 * to -1 on success or 2 on failure, throttled by the time of the marketplace's last upload.
 */
using System;
using System.IO;
using MarketplaceWebService;
using MarketplaceWebService.Model;
using dorrador.FrontendApp.Print;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using Main = dorrador.Sys.Main;
using PDFDocument = dorrador.Sys.Print.PdfDocument.PDFDocument;

namespace dorrador.TalsaLor.Sales.Amazon
{
    /// <summary>
    /// Klasse zum Tranfer der Rechnungen für den Belegupload 
    /// </summary>
    public class OrderUpload
    {
        /// <summary>
        /// Web service and feed type names, used for the request and for naming and logging the
        /// response file.
        /// </summary>
        private const string WEBSERVICE = "SubmitFeed";
        private const string FEEDTYPE = "_UPLOAD_VAT_INVOICE_";

        /// <summary>
        /// Marketplace stored by gbInit; every query and insert in this class filters by it or
        /// writes it.
        /// </summary>
        private int mlMarketplaceID;

        public int MarketplaceID { get { return mlMarketplaceID; } }
        /// <summary>
        /// Client, configuration and request data are built once by gbInit and reused by every
        /// gbGenerateRequest call.
        /// </summary>
        private MarketplaceWebService.MarketplaceWebService moService;
        private MarketplaceWebServiceConfig moConfig;
        private IdList moMarketplaceIDList;
        private string msMerchantID;
        /// <summary>
        /// Filled only when Tools.gbUseMWSToken is true, and only then sent with a request.
        /// </summary>
        private string msAuthToken;

        /// <summary>
        /// Anlage MLA-Webservice
        /// </summary>
        public bool gbInit(ClientInfo oClientInfo, int lMarketplaceID)
        {
            // The ID is stored before validation, so it stays set even when initialisation fails.
            mlMarketplaceID = lMarketplaceID;
            if (!Tools.gbValidateMarketplace(oClientInfo, lMarketplaceID)) return false;
            Recordset orsMarketplace = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAmazonMarketplaces", "MarketplaceID=" + lMarketplaceID, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            moConfig = new MarketplaceWebServiceConfig();
            // The service URL is fixed to the EU endpoint rather than read from the marketplace
            // row.
            moConfig.WithServiceURL("https://mws-eu.amazonservices.com");

            if (!moConfig.IsSetServiceURL())
            {
                oClientInfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oClientInfo, "Amazon MWS Url am Marktplatz nicht hinterlegt"));
                return false;
            }

            // sellerIDen aus Properties auslesen
            msMerchantID = Tools.gsGetSellerID(oClientInfo, lMarketplaceID);

            if (Tools.gbUseMWSToken(oClientInfo))
            {
                msAuthToken = Tools.gsGetMWSToken(oClientInfo, lMarketplaceID);
            }

            moMarketplaceIDList = new IdList();
            // The list holds the single Amazon marketplace ID from this marketplace's row and is
            // sent with every request.
            moMarketplaceIDList.Id.Add(orsMarketplace["AmazonMarketplaceID"].sValue);



            try
            {
                //Initialisierung des Applicationheaders
                moConfig.SetUserAgentHeader(Tools.gsGetAmazonProperty(oClientInfo, "ApplicationName"), Tools.gsGetAmazonProperty(oClientInfo, "ApplicationVersion"), "VB");
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oClientInfo, "Amazon MWS UserAgentHeader konnte nicht erzeugt werden") + ": " + e.Message);
                return false;
            }

            try
            {
                if (Tools.gbUseMWSToken(oClientInfo))
                {
                    // With tokens enabled, the client comes from Service and its built-in key
                    // pair; otherwise the access key and secret key are read per marketplace.
                    moService = Service.goCreateAmazonWebService(oClientInfo, Tools.gsGetAmazonProperty(oClientInfo, "ApplicationName"), Tools.gsGetAmazonProperty(oClientInfo, "ApplicationVersion"), moConfig);
                }
                else
                {
                    moService = new MarketplaceWebService.MarketplaceWebServiceClient(Tools.gsGetAccessKey(oClientInfo, lMarketplaceID), Tools.gsGetSecretKey(oClientInfo, lMarketplaceID),
                        Tools.gsGetAmazonProperty(oClientInfo, "ApplicationName"), Tools.gsGetAmazonProperty(oClientInfo, "ApplicationVersion"), moConfig);
                }
            }
            catch (Exception e)
            {
                oClientInfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oClientInfo, "Amazon MWS WebServiceClient konnte nicht erzeugt werden") + ": " + e.Message);
                return false;
            }

            // Every failure above returns false and leaves a translated error in
            // oClientInfo.oErrors; gbGenerateRequest relies on the fields set here.
            return true;
        }

        /// <summary>
        /// Vorbereitung für den Upload, hier werden alle Aufträge die bereits eine Rechnung haben in das Uploadlog geschrieben
        /// </summary>
        /// <returns>Ergebnis des Schreibens</returns>
        public bool gbOrderUploadPrepare(ClientInfo oClientInfo)
        {
            //welche Aufträge dürfen/müssen gehen
            Recordset orsUploadOrders = Tools.grsAmazonUploadOrders(oClientInfo, mlMarketplaceID);

            //Gibt es noch Aufträge die übertragen werden müssen?
            if (orsUploadOrders.RecordCount == 0)
            {
                // Having nothing to upload is reported as an error and returns false.
                oClientInfo.oErrors.bAdd(Main.Dictionary.gsTranslate(oClientInfo, "Es konnten keine neuen Rechnungen für den Belegupload ermittelt werden"));
                return false;
            }

            //Aufträge durchlaufen und in die Oberfläche schreiben
            orsUploadOrders.MoveFirst();

            while (!orsUploadOrders.EOF)
            {
                int lOrderID = orsUploadOrders.get_Fields("OrderID").lValue;
                string sOrderNumber = orsUploadOrders.get_Fields("OrderNumber").sValue;
                string sAmazonOrderID = orsUploadOrders.get_Fields("AmazonOrderID").sValue;
                string sDocumentType = orsUploadOrders.get_Fields("DocumentType").sValue;
                decimal cTotalAmount = orsUploadOrders.get_Fields("TotalAmount").cValue;
                decimal cTotalVATAmount = orsUploadOrders.get_Fields("TotalVATAmount").cValue;
                string sUserInitials = orsUploadOrders.get_Fields("UserInitials").sValue;


                // Each selected order becomes one new upload row; nothing here checks for an
                // existing row of the same order.
                gbAddUploadOrders(oClientInfo, lOrderID, sOrderNumber, sAmazonOrderID, sDocumentType, cTotalAmount, cTotalVATAmount, sUserInitials);

                orsUploadOrders.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// Schreiben der die Information ins Upload Log damit diese hochgeladen werden
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lOrderID"></param>
        /// <param name="sOrderNumber"></param>
        /// <param name="sAmazonOrderID"></param>
        /// <param name="sDocumentType"></param>
        /// <param name="cTotalAmount"></param>
        /// <param name="cTotalVATAmount"></param>
        /// <param name="sUserInitials"></param>
        /// <returns>Ergebnis des Schreibes</returns>
        private bool gbAddUploadOrders(ClientInfo oClientInfo, int lOrderID, string sOrderNumber, string sAmazonOrderID, string sDocumentType, decimal cTotalAmount, decimal cTotalVATAmount, string sUserInitials)
        {
            // The primary key is taken from the record-ID counter of tdAmazonOrdersUpload.
            int lAmazonUploadID = RecordID.glGetNextRecordID(oClientInfo, "tdAmazonOrdersUpload");
            string sUserName = sUserInitials;

            // Values follow the column order of the INSERT below, with text and amounts converted
            // by gs2Sql. UploadState and UploadDateTime are not written here.
            string lsValues = lAmazonUploadID.ToString() + "," + sAmazonOrderID.gs2Sql() + "," + mlMarketplaceID.ToString() + "," + lOrderID.ToString() + "," + sOrderNumber.gs2Sql()
                + "," + sDocumentType.gs2Sql() + "," + cTotalAmount.gs2Sql() + "," + cTotalVATAmount.gs2Sql() + "," + sUserName.gs2Sql();

            string lsSQL = "INSERT INTO tdAmazonOrdersUpload(AmazonUploadID, AmazonOrderID, MarketPlaceID,OrderID, OrderNumber,DocumentType,TotalAmount,TotalVATAmount,UserName)";
            lsSQL += " VALUES (" + lsValues + ")";

            //darüber darf es doppelt gehen
            DataMethods2.glDBExecute(oClientInfo, lsSQL);

            // Returns true whatever the database call reports.
            return true;
        }


        public bool gbGenerateRequest(ClientInfo oClientInfo)
        {
            // Throttle: if the marketplace's latest UploadDateTime is at most 4 seconds ago,
            // nothing is sent. For example, a last upload 3 s ago returns false, while one 5 s ago
            // goes ahead. This early false records no error and changes no row.
            const int maxIntervalSeconds = 4;//Max 30 Anfragen pro Minute 
            // When no upload row has a time yet, ISNULL supplies a fixed past date, so the check
            // passes.
            DateTime lastSubmit = DataMethods.gdtGetDBValue(oClientInfo, "TOP 1 ISNULL(max(UploadDateTime),'20200101')", "tdAmazonOrdersUpload", "MarketPlaceID=" + mlMarketplaceID.ToString(), new DateTime(), dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);
            if ((DateTime.Now - lastSubmit).TotalSeconds <= maxIntervalSeconds)
            {
                return false;
            }
            // Takes one pending row (UploadState 0) of this marketplace; the default 0 is returned
            // when none is pending.
            int lOrderID = DataMethods.glGetDBValue(oClientInfo, "TOP 1 OrderID", "tdAmazonOrdersUpload", "MarketPlaceID=" + mlMarketplaceID + " AND UploadState = 0", 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            //Rechnung aus Order ziehen
            PDFDocument PDF = ToolFunctions.goGetSalesOrderPDF(oClientInfo, lOrderID);
            if (PDF == null)
            {
                // A missing PDF stamps the time, UploadState 2 and the current error text, which
                // takes the row out of the pending set. The filter matches by OrderID alone, so
                // every upload row of that order is changed.
                DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrdersUpload", "UploadDateTime=" + DataTools.gsDateTime2Sql(DateTime.Now) + ", UploadState=2, ErrMsg =" + oClientInfo.oErrors.sErrText().gs2Sql(), "OrderID=" + lOrderID);
                Tools.gWriteLog(oClientInfo, "Belegupload, Error beim Erstellen des PDF für OrderID: " + lOrderID + ", bitte Druckvorgaben prüfen und manuell hochladen", "", "");
                return false;
            }

            //Das PDF überreden auf die API zu hören
            Stream sPdfStream = new MemoryStream(PDF.oPDFStream());

            int lAmazonProtokollID = RecordID.glGetNextRecordID(oClientInfo, "tdAmazonMWSProtocol");
            // A non-zero Logging property keeps the response file on disk after the protocol entry
            // is written.
            bool bAmazonMWSProtocol = Tools.glGetAmazonProperty(oClientInfo, "Logging") != 0;
            // The feed options are read while the row is still pending, because msGetFeedOptions
            // filters on UploadState 0.
            string sFeedOption = msGetFeedOptions(oClientInfo, lOrderID);
            string sPath;
            //Starten der Anfrage an Amazon

            SubmitFeedRequest request = new SubmitFeedRequest();
            request.WithMarketplaceIdList(moMarketplaceIDList);
            request.WithMerchant(msMerchantID);
            request.WithFeedContent(sPdfStream);
            if (Tools.gbUseMWSToken(oClientInfo))
            {
                request.WithMWSAuthToken(msAuthToken);
            }
            // The MD5 calculation reads the stream, so the position is rewound next; otherwise the
            // submission would start at the end of the content.
            request.WithContentMD5(MarketplaceWebServiceClient.CalculateContentMD5(request.FeedContent));
            request.FeedContent.Position = 0;

            //Weitere Request Parameter
            request.WithFeedType(FEEDTYPE);
            request.WithFeedOptions(sFeedOption);

            DateTime dtSubmit = DateTime.Now;

            SubmitFeedResponse response;
            try
            {
                response = moService.SubmitFeed(request);
            }
            catch
            {
                // Any exception from the service marks the row as failed in the same way as a
                // missing PDF, and returns false.
                DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrdersUpload", "UploadDateTime=" + DataTools.gsDateTime2Sql(DateTime.Now) + ", UploadState=2, ErrMsg =" + oClientInfo.oErrors.sErrText().gs2Sql(), "OrderID=" + lOrderID);
                Tools.gWriteLog(oClientInfo, "Belegupload, Error beim Submit für OrderID: " + lOrderID + ", bitte manuell uploaden", "", "");
                return false;
            }

            // The response XML is written to a new file from Tools, and that path is passed to the
            // protocol entry.
            sPath = Tools.gsGetNewResponseFilePath(oClientInfo, WEBSERVICE, FEEDTYPE, mlMarketplaceID);
            File.WriteAllText(sPath, response.ToXML());

            sPdfStream.Dispose();

            SubmitFeedResult orResult = response.SubmitFeedResult;
            FeedSubmissionInfo fsiInfo = orResult.FeedSubmissionInfo;

            DateTime dtReturned = DataTypeFunctions.gdtCDate(fsiInfo.SubmittedDate);

            //Jetzt schreiben wir noch ins Protokoll
            AbstractSubmitFeed.mInsertAmazonProtocol(oClientInfo, response, "", sPath, mlMarketplaceID, OrderUpload.WEBSERVICE, OrderUpload.FEEDTYPE);
            // UploadState -1 marks the order as submitted, so it no longer matches the pending
            // query.
            DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrdersUpload", "UploadDateTime=" + DataTools.gsDateTime2Sql(DateTime.Now) + ", UploadState=-1", "OrderID=" + lOrderID);

            // Without the Logging property, the response file is removed once the protocol entry
            // exists; a failed delete does not change the result.
            if (!bAmazonMWSProtocol)
            {
                try
                {
                    File.Delete(sPath);
                }
                catch (Exception e)
                {
                    ;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the feed option string from the order's pending upload row. For example,
        /// AmazonOrderID A1, OrderNumber R7, DocumentType Invoice and totals 119.00 and 19.00 give
        /// metadata:OrderId=A1;metadata:InvoiceNumber=R7;metadata:DocumentType=Invoice;metadata:TotalAmount=119.00;metadata:TotalVATAmount=19.00,
        /// with no trailing semicolon. Amounts use decimal's default string conversion, which
        /// follows the current culture.
        /// </summary>
        private string msGetFeedOptions(ClientInfo oClientInfo, int lOrderID)
        {
            string lsFelder = "AmazonUploadID, AmazonOrderID, MarketPlaceID,OrderID, OrderNumber,DocumentType,TotalAmount,TotalVATAmount,UserName";
            string lsFilter = "MarketplaceID=" + this.MarketplaceID;
            lsFilter = lsFilter.gsClauseAnd("OrderID=" + lOrderID);
            lsFilter = lsFilter.gsClauseAnd("UploadState=0");
            string lsTables = "tdAmazonOrdersUpload";

            // When several pending rows exist for the order, the fields come from the first row
            // returned.
            Recordset ors = DataMethods.grsGetDBRecordset(oClientInfo, lsFelder, lsTables, lsFilter, "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceClient);

            //Pflichtfelder schreiben

            string feedOptions = "metadata:OrderId=" + ors["AmazonOrderID"].sValue + ";";
            feedOptions += "metadata:InvoiceNumber=" + ors["OrderNumber"].sValue + ";";
            feedOptions += "metadata:DocumentType=" + ors["DocumentType"].sValue + ";";
            feedOptions += "metadata:TotalAmount=" + ors["TotalAmount"].cValue + ";";
            feedOptions += "metadata:TotalVATAmount=" + ors["TotalVATAmount"].cValue;

            return feedOptions;
        }
    }
}
