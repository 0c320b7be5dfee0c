/*
 * Queues invoice sales orders for Amazon and uploads one of them as a PDF with feed metadata.
 * gbOrderUploadPrepare asks grsAmazonUploadOrders for candidate sales orders and inserts each one
 * into tdAmazonOrdersUpload through gbAddUploadOrders. moCreateContentXML then takes one queued
 * row with UploadState 0 for the marketplace and marks it 3. It builds the PDF bytes and the
 * FeedOptions and keeps that row's OrderID in lOrderID. mbUploadFeedDocument PUTs those bytes, and
 * mDownloadFeed sets the row to 1 or 2, stores the response on the protocol row and can write it
 * to a log file. moCreateContentXML has to run first, because the other steps read the state it
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Text;
using dorrador.Sys.Data;
using dorrador.Sys.Xml;
using dorrador.Sys.Main;
using RestSharp;
using dorrador.TalsaLor.Sales.Amazon.OscService;
using dorrador.Sys.Tools;
using System.Net;
using System.IO;

namespace dorrador.TalsaLor.Sales.Amazon
{
    public class OrderUploadSP : FeedHelper
    {
        /// <summary>
        /// OrderID of the queued row picked by moCreateContentXML; the PDF, the feed options, the
        /// state updates and the log file name all use it.
        /// </summary>
        int lOrderID { get; set; }

        /// <summary>
        /// Fixes the feed type to the VAT invoice upload and declares the body as PDF.
        /// </summary>
        public OrderUploadSP()
        {
            moFeedType = PublicEnums.FeedTypes.UPLOAD_VAT_INVOICE;
            msContentType = "application/pdf; charset=UTF-8";
        }

        protected override XmlDocument moCreateContentXML(ClientInfo oClientInfo)
        {
            // Only rows still in state 0 for the current marketplace qualify, and TOP 1 takes a
            // single one.
            lOrderID = DataMethods.glGetDBValue(oClientInfo, "TOP 1 OrderID", "tdAmazonOrdersUpload", "MarketPlaceID="+ mlMarketplaceID + " AND UploadState = 0");
            // Setting state 3 at once means a later call for the same marketplace no longer picks
            // this row, because it has left state 0.
            DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrdersUpload", "UploadState=3, UploadDateTime = "+DataTools.gsDateTime2Sql(DateTime.Now), "OrderID="+lOrderID);
            msContentPDF = moGetContentPDF(oClientInfo);
            moFeedOptions = msGetFeedOptionsSP(oClientInfo);
            // The content is the PDF bytes in msContentPDF, not XML, so no document is returned.
            return null;
        }

        protected override bool mbUploadFeedDocument(string sUri)
        {
            var client = new RestClient(sUri);
            var req = new RestRequest(Method.PUT);
            // The PDF bytes go as the raw request body, and the content type is used both as the
            // parameter name and as its content type.
            req.Parameters.Add(new Parameter() { Name = msContentType, ContentType = msContentType, Type = ParameterType.RequestBody, Value = msContentPDF});
            var result = client.Execute(req);
            // Any status other than 200 throws, even another 2xx; the message is the transport
            // exception's text if there is one, otherwise the status name.
            if(result.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception(result.ErrorException?.Message ?? result.StatusCode.ToString());
            }
            return true;
        }

        protected override void mDownloadFeed(ClientInfo oClientInfo, FeedDocument oResultFeedDocument)
        {
            bool bGZip = true;
            //Holen des UploadResult
            WebResponse oWebResponseResult = WebRequest.Create(oResultFeedDocument.Url).GetResponse();
            using (Stream streamResponseResult = oWebResponseResult.GetResponseStream())
            {
                byte[] buffer = AmazonNetConn.mReadAllBytes(streamResponseResult);

                // The flag only chooses which decoding msGetUploadResult tries first.
                bGZip = AmazonNetConn.mbIsPossiblyGZippedBytes(buffer);
                // The row's final state comes from errors already held on the client, such as a
                // failed PDF or missing upload row, not from the response content: any error text
                // gives state 2 with that text, otherwise 1.
                if (oClientInfo.oErrors.sErrText().bIsNotNullOrEmpty())
                {
                    DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrdersUpload", "UploadDateTime=" + DataTools.gsDateTime2Sql(System.DateTime.Now)+ ", UploadState=2, ErrMsg =" + oClientInfo.oErrors.sErrText().gs2Sql(), "OrderID="+lOrderID);
                }
                else
                {
                    DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrdersUpload", "UploadDateTime=" + DataTools.gsDateTime2Sql(System.DateTime.Now) + ", UploadState=1" , "OrderID=" + lOrderID);
                }

                string sResult = msGetUploadResult(buffer, bGZip);

                QueryParams qp = new QueryParams("CallID", mlCallID);
                // Only the first 150 characters of the decoded response are kept as the processing
                // summary of the call row mlCallID.
                qp.AddParamString("UploadResponse", sResult.gsLeft(150));
                DataMethods2.glDBUpdatePQ(oClientInfo, "tdAmazonMWSProtocol", "ProcessingSummary=@UploadResponse", "CallID=@CallID", qp);

                if(bLogging)
                {
                    // An empty path means no log directory is configured, so nothing is written.
                    string sFilePath = msGetFilePathOrderUpload(oClientInfo, WEBSERVICE, moFeedType.ToString(), "RESPONSE", mlMarketplaceID);
                    if (sFilePath.bIsNotNullOrEmpty())
                    {
                        File.WriteAllText(sFilePath, sResult);
                        // qp still holds CallID, so the same parameter set addresses the protocol
                        // row again.
                        qp.AddParamString("ReceiveFile", sFilePath);
                        DataMethods2.glDBUpdatePQ(oClientInfo, "tdAmazonMWSProtocol", "LogReceiveFile=@ReceiveFile", "CallID=@CallID", qp);
                    }
                }
            }
        }

        /// <summary>
        /// Uses whatever marketplace is currently set on the instance.
        /// </summary>
        public bool gbOrderUploadPrepare(ClientInfo oClientInfo)
        {
            return gbOrderUploadPrepare(oClientInfo, mlMarketplaceID);
        }

        public bool gbOrderUploadPrepare(ClientInfo oClientInfo, int lMarketplaceID)
        {
            // Stored on the instance so the candidate query and later upload steps use this
            // marketplace.
            mlMarketplaceID = lMarketplaceID;
            Recordset rs = grsAmazonUploadOrders(oClientInfo);
            // With no candidates a translated error is added and the queue stays unchanged.
            if (rs.RecordCount == 0)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es konnten keine neuen Rechnungen für den Belegupload ermittelt werden"));
                return false;
            }

            rs.MoveFirst();
            while (!rs.EOF)
            {
                int lOrderID = rs.get_Fields("OrderID").lValue;
                string sOrderNumber = rs.get_Fields("OrderNumber").sValue;
                string sAmazonOrderID = rs.get_Fields("AmazonOrderID").sValue;
                string sDocumentType = rs.get_Fields("DocumentType").sValue;
                decimal cTotalAmount = rs.get_Fields("TotalAmount").cValue;
                decimal cTotalVATAmount = rs.get_Fields("TotalVATAmount").cValue;
                string sUserInitials = rs.get_Fields("UserInitials").sValue;

                // Each candidate becomes one queue row, and the initials of the current user are
                // saved as UserName.
                gbAddUploadOrders(oClientInfo, lOrderID, sOrderNumber, sAmazonOrderID, sDocumentType, cTotalAmount, cTotalVATAmount, sUserInitials, mlMarketplaceID);
                rs.MoveNext();
            }

            return true;
        }

        /// <summary>
        /// Decodes the response as UTF-8 text, gunzipping first when bGZIP is set. If the first way
        /// throws, the other way is tried, so a wrong gzip guess in either direction still gives
        /// text.
        /// </summary>
        private string msGetUploadResult(Byte[] oData, bool bGZIP)
        {
            string sResult = "";
            if (bGZIP)
            {
                try
                {
                    using (var ms = new MemoryStream(oData))
                    using (var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                    {
                        sResult = new System.IO.StreamReader(gzip, Encoding.UTF8).ReadToEnd();
                    }
                }
                catch
                {
                    using (var ms = new MemoryStream(oData))
                    {
                        sResult = new System.IO.StreamReader(ms, Encoding.UTF8).ReadToEnd();
                    }
                }
                
            }
            else
            {

                try
                {
                    using (var ms = new MemoryStream(oData))
                    {
                        sResult = new System.IO.StreamReader(ms, Encoding.UTF8).ReadToEnd();
                    }
                }
                catch
                {
                    using (var ms = new MemoryStream(oData))
                    using (var gzip = new System.IO.Compression.GZipStream(ms, System.IO.Compression.CompressionMode.Decompress))
                    {
                        sResult = new System.IO.StreamReader(gzip, Encoding.UTF8).ReadToEnd();
                    }
                }
            }
            return sResult;
        }

        private byte[] moGetContentPDF(ClientInfo oClientInfo)
        {
            // A null result means the PDF could not be made, for example because of print
            // settings.
            Sys.Print.PdfDocument.PDFDocument oPDFDocument = dorrador.FrontendApp.Print.ToolFunctions.goGetSalesOrderPDF(oClientInfo, lOrderID);
            if(oPDFDocument == null)
            {
                // The row is marked failed with the current error text and a log entry asks for a
                // manual upload; the null return leaves msContentPDF empty.
                DataMethods2.glDBUpdate(oClientInfo, "tdAmazonOrdersUpload", "UploadDateTime=" + DataTools.gsDateTime2Sql(System.DateTime.Now) + ", UploadState=2, ErrMsg =" + oClientInfo.oErrors.sErrText().gs2Sql(), "OrderID=" + lOrderID);
                Tools.gWriteLog(oClientInfo, "SP-API Belegupload, Error beim Erstellen des PDF für OrderID: "+lOrderID+", bitte Druckvorgaben prüfen und manuell hochladen", "", "");
                return null;
            }
            return oPDFDocument.oPDFStream();
        }

        /// <summary>
        /// Reads back the queued row for the current marketplace and lOrderID and turns its fields
        /// into "metadata:" feed options. If there is no row, it adds an error and returns null.
        /// </summary>
        private FeedOptions msGetFeedOptionsSP(ClientInfo oClientInfo)
        {
            FeedOptions foSP = new FeedOptions();
            string sSelect = "AmazonUploadID, AmazonOrderID, MarketPlaceID,OrderID, OrderNumber,DocumentType,TotalAmount,TotalVATAmount,UserName";
            string sWhere = "MarketplaceID=" + mlMarketplaceID;
            sWhere = DataTools.gsClauseAnd(sWhere, "OrderID="+lOrderID);
            string sTable = "tdAmazonOrdersUpload";
            Recordset rsOrderUpload = DataMethods.grsGetDBRecordset(oClientInfo, sSelect, sTable, sWhere);
            if(rsOrderUpload.EOF)
            {
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es konnten keine Belege für den Belegupload ermittelt werden"));
                return null;
            }

            foSP.Add("metadata:OrderId", rsOrderUpload["AmazonOrderID"].sValue);
            foSP.Add("metadata:InvoiceNumber", rsOrderUpload["OrderNumber"].sValue);
            foSP.Add("metadata:DocumentType", rsOrderUpload["DocumentType"].sValue);
            // Amounts are turned into strings with gsCStr before being sent as metadata.
            foSP.Add("metadata:TotalAmount", DataTypeFunctions.gsCStr(rsOrderUpload["TotalAmount"].cValue));
            foSP.Add("metadata:TotalVATAmount", DataTypeFunctions.gsCStr(rsOrderUpload["TotalVATAmount"].cValue));
            return foSP;
        }

        /// <summary>
        /// Finds sales orders still to be uploaded, in two steps. First it takes recent Amazon
        /// orders of the marketplace that have a sales order and no upload row, and gathers their
        /// reference orders into a comma list. Then it selects sales orders from that list with
        /// Fincancials &lt;= -1, OrderState not 0 and OrderSum &gt; 0, and again no upload row.
        /// </summary>
        private Recordset grsAmazonUploadOrders(ClientInfo oClientInfo)
        {
            Recordset rs = new Recordset();
            int iDays = 0;
            // A missing, unparsable or non-positive setting leaves iDays at 0, so only orders
            // created from today's midnight count; with 7 the window starts seven days before
            // today.
            int.TryParse(Tools.gsGetAmazonProperty(oClientInfo, "AMWS_UploadOrdersDays"), out iDays);

            string sUser = oClientInfo.oClientProperties.sCurrentUser;
            QueryParams qp = new QueryParams();
            qp.AddParamString("UserInitials", sUser);
            qp.AddParam("MarketplaceID", mlMarketplaceID);
            DateTime dDate = System.DateTime.Now.Date;
            if (iDays > 0)
            {
                dDate = dDate.AddDays(iDays * -1);
            }


            //AmazonOrders holen
            Recordset rsAmazonOrders = new Recordset();
            // The join with the order positions can return an Amazon order more than once, and
            // each row adds its reference orders to the list.
            rsAmazonOrders = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", "tdAmazonOrders AS ao LEFT JOIN tdAmazonOrderPos AS aop ON ao.AmazonOrderID=aop.AmazonOrderID LEFT JOIN tdAmazonOrdersUpload AS aou ON aou.AmazonOrderID = ao.AmazonOrderID", 
                "ao.SalesOrderID > 0 AND aou.AmazonOrderID is null and ao.MarketplaceID = @MarketplaceID AND ao.CreationDate>=" + dDate.gs2Sql(), qp);
            string sRefrereceOrders = "";
            if(rsAmazonOrders.RecordCount > 0)
            {
                while (!rsAmazonOrders.EOF)
                {
                    sRefrereceOrders += Orders.SalesOrderTools.gsGetAllReferenceOrders(oClientInfo, rsAmazonOrders["SalesOrderID"].lValue);
                    sRefrereceOrders += ",";
                    rsAmazonOrders.MoveNext();
                }
                // Drops the trailing comma, so "12,13," becomes "12,13".
                sRefrereceOrders = sRefrereceOrders.Substring(0, sRefrereceOrders.Length - 1);
            }

            // AmazonOrderID falls back to the sales order's ReferenceOrderNumber. Because the
            // filter keeps only Fincancials <= -1, DocumentType comes out as 'Invoice'.
            string sSelect = "so.OrderID,so.OrderNumber,ISNULL(ao.AmazonOrderID,so.ReferenceOrderNumber) as AmazonOrderID, " +
                "CASE WHEN Fincancials >=1 THEN 'CreditNote' " +
                "WHEN Fincancials<= -1 THEN 'Invoice' " +
                "END as DocumentType," +
                "so.OrderSum as TotalAmount,so.TaxSum as TotalVATAmount, @MarketplaceID as MarketplaceID, @UserInitials as UserInitials";

            string sTable = "tdSalesOrders AS so INNER JOIN tdSalesOrderTypes AS sot ON so.OrderType = sot.orderType " +
                "LEFT JOIN tdAmazonOrders AS ao ON ao.AmazonOrderID = so.ReferenceOrderNumber LEFT JOIN tdAmazonOrdersUpload AS aou ON aou.AmazonOrderID = ISNULL(ao.AmazonOrderID,so.ReferenceOrderNumber) ";
            string sWhere = "aou.AmazonOrderID is null and (Fincancials <= -1) and so.OrderState <> 0 and ao.CreationDate>=" + dDate.gs2Sql() + " and so.OrderSum > 0 ";

            if (sRefrereceOrders.Length > 0)
            {
                sWhere += "and so.OrderID in(" + sRefrereceOrders + ") ";
            }
            else
            {
                // A placeholder value keeps the IN clause valid when no reference orders were
                // found, instead of leaving an empty list.
                sWhere += "and so.OrderID in('')";
            }
            rs = DataMethods.grsGetDBRecordsetPQ(oClientInfo, sSelect, sTable, sWhere, qp);

            return rs;
        }

        /// <summary>
        /// Inserts one queue row with the next record ID. UploadState is not set here, so the row
        /// starts with the column's default. The method returns true whenever the statement runs
        /// without throwing.
        /// </summary>
        private bool gbAddUploadOrders(ClientInfo oClientInfo, int lOrderID, string sOrderNumber,
            string sAmazonOrderID, string sDocumentType, decimal cTotalAmount,
            decimal cTotalVATAmount, string sUserInitials, int lMarketplaceID)
        {           
            int lAmazonUploadID = RecordID.glGetNextRecordID(oClientInfo, "tdAmazonOrdersUpload");
            string sUserName = sUserInitials;
            string sInsert = lAmazonUploadID + "," + sAmazonOrderID.gs2Sql() + "," + lMarketplaceID + "," +
                lOrderID + "," + sOrderNumber.gs2Sql() + "," + sDocumentType.gs2Sql() + "," + cTotalAmount.gs2Sql() + "," + cTotalVATAmount.gs2Sql() + "," + sUserName.gs2Sql();
            
            string sSQL = "INSERT INTO tdAmazonOrdersUpload(AmazonUploadID, AmazonOrderID, MarketPlaceID,OrderID, OrderNumber,DocumentType,TotalAmount,TotalVATAmount,UserName)";
            sSQL += " VALUES (" + sInsert + ")";
            DataMethods2.glDBExecute(oClientInfo, sSQL);
            return true;
        }

        /// <summary>
        /// Builds the log file path as
        /// &lt;dir&gt;\&lt;database&gt;\&lt;sType&gt;\&lt;service&gt;_&lt;feed&gt;_&lt;lOrderID&gt;_&lt;yyyyMMdd&gt;_&lt;HHmmss&gt;_&lt;marketplace&gt;.txt
        /// and creates the directory if needed. It returns "" when the AmazonLogDirectory setting
        /// is empty.
        /// </summary>
        private string msGetFilePathOrderUpload(ClientInfo oClientInfo, string sWebServiceType, string sFeedType, string sType, int lMarketPlaceID)
        {
            string sDirectory = DataMethods.gsGetDBValue(oClientInfo, "SettingValue", "tsSettings", "Setting=" + DataTools.gsStr2Sql("AmazonLogDirectory"), "", Sys.Data.PublicEnums.wfEnumDataSources.wfDataSourceSystem);
            if (string.IsNullOrEmpty(sDirectory))
                return "";

            string sFilepath;
            sDirectory = sDirectory + "\\" + oClientInfo.oClientProperties.get_sCurrentDatabase(false) + "\\" + sType + "\\";
            sFilepath = sDirectory + sWebServiceType + "_" + sFeedType + "_" + lOrderID;
            sFilepath = sFilepath + "_" + System.DateTime.Now.Year;
            // Format "00" pads to two digits, so month 5 becomes "05".
            sFilepath = sFilepath + StringFunctions.Format(System.DateTime.Now.Month, "00") + StringFunctions.Format(System.DateTime.Now.Day, "00");
            sFilepath = sFilepath + "_" + StringFunctions.Format(System.DateTime.Now.Hour, "00") + StringFunctions.Format(System.DateTime.Now.Minute, "00") + StringFunctions.Format(System.DateTime.Now.Second, "00");
            sFilepath = sFilepath + "_" + lMarketPlaceID;
            sFilepath = sFilepath + ".txt";
            if (!Directory.Exists(sDirectory))
                Directory.CreateDirectory(sDirectory);

            return sFilepath;
        }
    }
}
