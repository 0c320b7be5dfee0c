/*
 * Imports Amazon invoicing flat-file reports into sales orders. gbInit loads the marketplace row,
 * the account ID and the option flags. gbImportSalesOrders, called directly or on a thread-pool
 * thread, then runs one pass per enabled feed, and mbImportSalesOrders gets a protocol CallID,
 * fetches the rows through mGetOrderList and records the outcome on that protocol row.
 * mImportOrderList walks the rows and gathers adjacent rows with the same order ID into one
 * SalesOrder: it records the Amazon order and positions, resolves or creates a customer, builds
 * header and positions, and saves through mlSaveSalesOrder. The steps share instance state,
 * including the current marketplace ID and recordset, which the row loop can switch per sales
 * channel, so gbInit must run before any import call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

using CsvHelper;
using CsvHelper.Configuration;
using dorrador.TalsaLor.Base.General;
using dorrador.TalsaLor.Sales.Orders;
using static dorrador.TalsaLor.Sales.Orders.PublicEnums;
using dorrador.TalsaLor.Sales.OrderTools;
using dorrador.Sys.Data;
using static dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.TalsaLor.Sales.Amazon
{
    /// <summary>
    /// Holds the state of one import set up by gbInit; the MFN and FBA passes of
    /// gbImportSalesOrders share these fields, including a marketplace ID and recordset that the
    /// row loop of an earlier pass may already have changed.
    /// </summary>
    public class SalesOrderImportCSVReport
    {
        #region "Public"

        /// <summary>
        /// True when the client property for an EU seller account is non-zero. It makes the FBA
        /// pass throttle on the last shipments call of any marketplace, pick the marketplace per
        /// sales channel for each row, and name its log file with marketplace 0.
        /// </summary>
        public bool bEUSelleraccount
        {
            get { return mbEUSelleraccount; }
        }

        /// <summary>
        /// On unless the client property is stored as 0, because gbInit reads it with a default of
        /// -1; decides whether gbImportSalesOrders requests the order invoicing report.
        /// </summary>
        public bool bMFNReport
        {
            get { return mbMFNReport; }
        }

        /// <summary>
        /// On unless the client property is stored as 0 (default -1 in gbInit); decides whether
        /// gbImportSalesOrders requests the shipments invoicing report.
        /// </summary>
        public bool bFBAReport
        {
            get { return mbFBAReport; }
        }

        /// <summary>
        /// Overload without an existing CallID, so mbImportSalesOrders registers its own protocol
        /// row and applies the throttle and wait checks.
        /// </summary>
        public bool gbInit(ClientInfo oClientInfo, int lMarketplaceID, bool bIsManually)
        {
            return gbInit(oClientInfo, lMarketplaceID, bIsManually, 0);
        }

        /// <summary>
        /// Für das Füllen der Protokolltabelle besser CallID übergeben
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lMarketplaceID"></param>
        /// <returns></returns>
        public bool gbInit(ClientInfo oClientInfo, int lMarketplaceID, bool bIsManually, int lExistingCallID)
        {
            // The connection, marketplace ID, CallID and manual flag are stored before any check,
            // so they stay set even when this method returns false; the feed and option flags are
            // only read on success and otherwise keep their previous values.
            oAmazonNetConn.gbInit(oClientInfo, bIsManually);
            mlMarketplaceID = lMarketplaceID;
            mlExistingCallID = lExistingCallID;
            mbIsManually = bIsManually;

            // A marketplace that does not validate ends initialisation with false; on success
            // mrsMarketplace holds its row, read later for the Amazon marketplace ID, templates,
            // order types and conditions.
            if (!ToolFunctionsSP.mbValidateMarketplace(oClientInfo, lMarketplaceID, out mrsMarketplace))
                return false;

            // The account ID is only looked up while the field is empty, so a second gbInit on the
            // same instance keeps the account found by the first call.
            if (sAccountID.bIsNullOrEmpty())
            {
                sAccountID = ToolFunctionsSP.gsGetNetConnAccountID(oClientInfo, lMarketplaceID);
                if (sAccountID.bIsNullOrEmpty())
                {
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Der Marktplatz hat noch keine Autorisierung"));
                    return false;
                }
            }

            // The report request covers just this marketplace's Amazon ID; mGetOrderList passes
            // this list to report creation.
            moMarketplaceIDList = new List<string>() { mrsMarketplace["AmazonMarketplaceID"].sValue };
            // Defaults differ: the EU and logging flags stay off unless their property is
            // non-zero, whereas the MFN and FBA report flags default to -1 and are therefore on
            // unless explicitly set to 0.
            mbEUSelleraccount = Tools.glGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.EUSelleraccount.ToString(), 0) != 0;
            mbMFNReport = Tools.glGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.GetReportDataInvoicing.ToString(), -1) != 0;
            mbFBAReport = Tools.glGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.GetReportFBADataInvoicing.ToString(), -1) != 0;
            mbLogging = Tools.glGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.Logging.ToString(), 0) != 0;

            return true;
        }

        /// <summary>
        /// Die Funktion muss mittels ClientInfo.goGetClientInfoCopy die Session für den Thread nachstarten
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <returns></returns>
        public bool gbImportSalesOrdersAsynchron(ClientInfo oClientInfo)
        {
            // The copy gives the worker thread its own session; if no copy is made, the caller's
            // ClientInfo is shared with the thread. True only means the work item was queued:
            // errors raised later go to the thread's ClientInfo and are not returned here.
            try
            {
                ClientInfo oClientInfoThread = ClientLogin.goGetClientInfoCopy(oClientInfo);
                if (oClientInfoThread == null)
                    oClientInfoThread = oClientInfo;

                ThreadPool.QueueUserWorkItem(new WaitCallback(mImportSalesOrders), new object[] { oClientInfoThread });
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                oClientInfo.oErrors.bAdd(ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// MFN runs before FBA. The FBA call stands before '&amp;&amp; bRet' so it still runs after
        /// a failed MFN pass; the result is true only when every enabled pass succeeded, and true
        /// when neither flag is set.
        /// </summary>
        public bool gbImportSalesOrders(ClientInfo oClientInfo)
        {
            bool bRet = true;
            if (mbMFNReport)
            {
                bRet = mbImportSalesOrders(oClientInfo, REPORT_INVOICES);
            }
            if (mbFBAReport)
            {
                bRet = mbImportSalesOrders(oClientInfo, SHIPMENTS_INVOICES) && bRet;
            }
            return bRet;
        }

        /// <summary>
        /// Thread-pool entry point; args is the one-element object array queued by
        /// gbImportSalesOrdersAsynchron, whose element 0 is the ClientInfo for this thread.
        /// </summary>
        private void mImportSalesOrders(object args)
        {
            ClientInfo oClientInfo = null;
            try
            {
                Array arr = (Array)args;
                oClientInfo = (ClientInfo)arr.GetValue(0);
                gbImportSalesOrders(oClientInfo);
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                oClientInfo.oErrors.bAdd(ex.Message);
            }
        }

        /// <summary>
        /// Runs one feed: throttle, protocol row, report rows, order import, protocol update and
        /// optional log file. Returns false when the throttle skips the call or no rows were
        /// obtained, and true otherwise, even when single orders failed.
        /// </summary>
        private bool mbImportSalesOrders(ClientInfo oClientInfo, string sFeedType)
        {
            int lCallID = 0;

            //wegen Amazon Limitierung wird der Report nur importiert wenn der letzte Aufruf mindestens 2 Stunden zurückliegt
            if (mlExistingCallID.Equals(0))
            {
                // For EU seller accounts the shipments report spans all marketplaces, so the gap
                // is checked against the newest protocol row of this feed type across every
                // marketplace, not only the current one.
                if (sFeedType == SHIPMENTS_INVOICES && bEUSelleraccount)
                {
                    DateTime dtLastCallTime = DataMethods.gdtGetDBValue(oClientInfo, "CallTime", mcsEntity.AmazonMWSProtocol,
                        "WebServiceType='" + WEBSERVICE + "' AND FeedType = '" + SHIPMENTS_INVOICES + "' ORDER BY CallTime DESC", DateTime.MinValue, wfEnumDataSources.wfDataSourceClient);
                    // A last call 118 or 119 minutes ago lies inside the window (>= Now minus 119
                    // minutes), so the pass ends with false before any CallID is created; 120
                    // minutes ago lets it proceed. A result equal to dtNull never blocks.
                    if (dtLastCallTime != DataTypeFunctions.dtNull && dtLastCallTime >= DateTime.Now.AddMinutes(-119))
                        return false;
                }

                if (!gbCallPossible(oClientInfo))
                {
                    // When the throttle reports no call possible, the thread sleeps one restore
                    // interval of 60000 ms divided by the restore rate property: rate 0.5 gives
                    // 120000 ms, rate 2 gives 30000 ms. The call then goes ahead without checking
                    // again.
                    decimal cRate = Tools.gcGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.RESTORERATE_REPORTSAPI.ToString());
                    Thread.Sleep(DataTypeFunctions.glCInt(60 * 1000 / cRate));
                }

                // A new protocol row is registered for this marketplace, web service and feed; its
                // CallID keys every later protocol read and update in this pass.
                lCallID = ToolFunctionsSP.mlGetCallID(oClientInfo, mlMarketplaceID, WEBSERVICE, sFeedType, mbIsManually);
            }
            else
            {
                // A caller-supplied CallID skips throttle, wait and registration, and the pass
                // works on that existing protocol row, for both feeds if both are enabled.
                lCallID = mlExistingCallID;
            }

            // Null means no report document was obtained: creation or a status request failed, the
            // report ended without a document, the retries ran out, or an exception was logged. An
            // empty list means a document arrived without rows.
            List<Types.Invoicing> orderList = mGetOrderList(oClientInfo, sFeedType, lCallID);
            if (orderList == null)
            {
                // COALESCE keeps a status already on this CallID, such as FATAL written by
                // mGetOrderList's handler, and only fills DONE where none exists.
                DataMethods2.glDBUpdate(oClientInfo, mcsEntity.AmazonMWSProtocol, "ProcessingStatus = COALESCE(ProcessingStatus,'" + ToolFunctionsSP.sProcessingStatus.DONE.ToString() + "'),Records=0", mcsEntity.AmazonMWSProtocol.CallID + "=" + lCallID);
                return false;
            }

            // mImportOrderList may remove rows from this same list when an EU sales channel has no
            // valid marketplace, so the Records count and the log file below reflect the list
            // after those removals.
            if (orderList.Count > 0)
            {
                mImportOrderList(oClientInfo, orderList);
            }

            // SuccessTime and the row count are written even when single orders failed; per-order
            // errors are kept on the Amazon order records and in the order log instead.
            DataMethods2.glDBUpdate(oClientInfo, mcsEntity.AmazonMWSProtocol, "ProcessingStatus = COALESCE(ProcessingStatus,'" + ToolFunctionsSP.sProcessingStatus.DONE.ToString() + "'), " + mcsEntity.AmazonMWSProtocol.SuccessTime + "=" + DateTime.Now.gs2Sql(true) + "," + mcsEntity.AmazonMWSProtocol.Records + "=" + orderList.Count.ToString(), mcsEntity.AmazonMWSProtocol.CallID + "=" + lCallID.ToString());

            // A log file is only written with the Logging property on, a non-empty response path
            // and at least one row.
            if (mbLogging && orderList.Count > 0)
            {
                string sFilePath;
                // The EU shipments report spans all marketplaces, so its response file is named
                // with marketplace 0; other reports use the current mlMarketplaceID, which the row
                // loop may have changed.
                if (sFeedType == SHIPMENTS_INVOICES && bEUSelleraccount)
                    sFilePath = Tools.gsGetNewResponseFilePath(oClientInfo, WEBSERVICE, sFeedType.ToString(), 0);
                else sFilePath = Tools.gsGetNewResponseFilePath(oClientInfo, WEBSERVICE, sFeedType.ToString(), mlMarketplaceID);

                if (!string.IsNullOrEmpty(sFilePath))
                {
                    try
                    {
                        // A header row plus one tab-separated line per report row, formatted with
                        // the invariant culture so numbers and dates do not depend on the server
                        // locale.
                        CsvConfiguration cfg = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
                        {
                            Delimiter = "\t", // muss gesetzt werden da ein userdefinierter delimiter nicht automatisch als delimiter analysiert wird
                            Encoding = Encoding.UTF8,
                            HasHeaderRecord = true
                        };
                        // The extension of the generated response path is replaced so the file is
                        // stored as .csv.
                        sFilePath = Path.ChangeExtension(sFilePath, "csv");
                        using (TextWriter textWriter = new StreamWriter(sFilePath))
                        using (var csv = new CsvWriter(textWriter, cfg))
                        {
                            // CsvHelper maps the columns automatically from the members of the row
                            // type and writes every row still in the list.
                            csv.WriteRecords(orderList);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed log write is only recorded as a system event and does not
                        // change the result of the pass.
                        oClientInfo.LogSysEvent(ex.ToString());
                    }
                }
            }
            return true;
        }

        #endregion "Public"

        #region "Private"

        /// <summary>
        /// Report client shared by both passes; gbInit has to initialise it before mGetOrderList
        /// calls it.
        /// </summary>
        private AmazonNetConn oAmazonNetConn = new AmazonNetConn();
        /// <summary>
        /// Written as WebServiceType on protocol rows, and used as the key for the throttle check
        /// in gbCallPossible and for response file names.
        /// </summary>
        private const string WEBSERVICE = "ReportsAPI";

        /// <summary>
        /// Feed type of the MFN pass; stored on the protocol row and passed to report creation and
        /// document download.
        /// </summary>
        internal const string REPORT_INVOICES = "GET_FLAT_FILE_ORDER_REPORT_DATA_INVOICING";
        /// <summary>
        /// Feed type of the FBA pass; for EU seller accounts it gets the cross-marketplace two-hour
        /// check and the marketplace-0 file name.
        /// </summary>
        internal const string SHIPMENTS_INVOICES = "GET_AMAZON_FULFILLED_SHIPMENTS_DATA_INVOICING";


        /// <summary>
        /// Set by gbInit and overwritten by mImportOrderList when an EU sales channel maps to
        /// another marketplace; the new value stays for the rest of this instance's use, including
        /// a following FBA pass and its throttle and CallID.
        /// </summary>
        private int mlMarketplaceID;
        private bool mbIsManually;
        private bool mbMFNReport;
        private bool mbFBAReport;
        private bool mbLogging;
        private List<string> moMarketplaceIDList;
        private string sAccountID;
        /// <summary>
        /// Row of the current marketplace; replaced together with mlMarketplaceID on a sales
        /// channel switch and passed into customer creation, header setup and saving.
        /// </summary>
        private Recordset mrsMarketplace = null;
        /// <summary>
        /// TemplateCustomerID and WarehouseID of the current marketplace row, read again for every
        /// report row; the template customer is a fallback in mlGetCustomer, and the warehouse
        /// narrows the serial and charge stock queries.
        /// </summary>
        private int mlTemplateCustomerID;
        private int mlWarehouseID;
        /// <summary>
        /// Zero lets each pass register its own protocol row; any other value makes every pass
        /// reuse this CallID.
        /// </summary>
        private int mlExistingCallID = 0;
        /// <summary>
        /// Country from the general properties; mlGetCustomer uses it when the order address has no
        /// country.
        /// </summary>
        private string msCountry = null;
        /// <summary>
        /// This flag and those below are read again from client properties for every report row in
        /// mImportOrderList before they are used.
        /// </summary>
        private bool mbAllowManualPosType;
        private bool mbResolveChargeAndSerial;
        private bool mbSplitNames;
        private bool mbAmazonOrderIDToReferenceOrderNumber;
        private bool mbAmazonOrderIDToPaymentRefInfo;
        private bool mbEUSelleraccount;

        /// <summary>
        /// Rows of one order must be adjacent: a change of order ID closes the open group, saves
        /// its sales order and starts the next. oOrderPrev is the first row of the open group, used
        /// by mlSaveSalesOrder for the order ID and MFN flag.
        /// </summary>
        private void mImportOrderList(ClientInfo oClientInfo, List<Types.Invoicing> lsOrderList)
        {
            Types.Invoicing oOrder = null;
            Types.Invoicing oOrderPrev = null;
            SalesOrder oSalesOrder = null;
            string sLastSalesChannel = string.Empty;
            string sAmazonOrderID = string.Empty;

            for (int i = 0; i < lsOrderList.Count; i++)
            {
                oOrder = lsOrderList[i];

                #region "Find Marketplace by SalesChannel"

                // Only for EU seller accounts: when the sales channel differs from the previous
                // row's, the marketplace is looked up by its FBASalesChannel, and mlMarketplaceID
                // and mrsMarketplace switch to it. Rows with an empty channel keep the current
                // marketplace.
                if (sLastSalesChannel != oOrder.sSalesChannel && mbEUSelleraccount && oOrder.sSalesChannel.bIsNotNullOrEmpty())
                {

                    sLastSalesChannel = oOrder.sSalesChannel;
                    mlMarketplaceID = DataMethods.glGetDBValue(oClientInfo, mcsEntity.AmazonMarketplaces.MarketplaceID,
                        mcsEntity.AmazonMarketplaces, mcsEntity.AmazonMarketplaces.FBASalesChannel + "=" + sLastSalesChannel.gs2Sql());

                    if (!ToolFunctionsSP.mbValidateMarketplace(oClientInfo, mlMarketplaceID, out mrsMarketplace))
                    {
                        // A channel without a valid marketplace removes all rows of that channel
                        // from the list, which also shrinks the count and log file used by the
                        // caller, and this row is skipped.
                        lsOrderList.RemoveAll(x => x.sSalesChannel == sLastSalesChannel);
                        continue;
                    }
                }

                #endregion "Find Marketplace by SalesChannel"

                // Read after a possible marketplace switch, so template customer, warehouse and
                // date cutoff match the marketplace of the row being processed.
                mbSplitNames = Tools.glGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.SplitNames.ToString()) != 0;

                msCountry = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Country");
                mlTemplateCustomerID = mrsMarketplace[mcsEntity.AmazonMarketplaces.TemplateCustomerID].lValue;
                mlWarehouseID = mrsMarketplace[mcsEntity.AmazonMarketplaces.WarehouseID].lValue;

                mbAmazonOrderIDToReferenceOrderNumber = Tools.glGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.AmazonOrderIDToReferenceOrderNumber.ToString(), 0) != 0;
                mbAmazonOrderIDToPaymentRefInfo = Tools.glGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.AmazonOrderIDToPaymentRefInfo.ToString(), 0) != 0;
                mbAllowManualPosType = Tools.glGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.AllowManualPosType.ToString(), 0) != 0;
                mbResolveChargeAndSerial = Tools.glGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.ResolveChargeAndSerialForFBA.ToString(), 0) != 0;

                // The cutoff is OrderCreatedAfterDate, or the marketplace's CreationDate when that
                // is unset (MinValue).
                DateTime dtOrderAfter = mrsMarketplace[mcsEntity.AmazonMarketplaces.OrderCreatedAfterDate].dtValue;
                if (dtOrderAfter == DateTime.MinValue)
                {
                    dtOrderAfter = mrsMarketplace[mcsEntity.AmazonMarketplaces.CreationDate].dtValue;
                }

                string sOrderID = oOrder.sOrderID;
                // Rows without an order ID or flagged as already imported are skipped before the
                // grouping check, so they neither close nor open a group.
                if (string.IsNullOrEmpty(sOrderID) || oOrder.bAlreadyImported)
                {
                    continue;
                }

                // Rows purchased before the cutoff are skipped, for example a purchase one day
                // before it; a row without a purchase date (MinValue) is kept.
                if (oOrder.dtPurchaseDate > DateTime.MinValue && oOrder.dtPurchaseDate < dtOrderAfter)
                {
                    continue;
                }

                if (sAmazonOrderID != sOrderID)
                {
                    // The previous group is saved before the next one starts; the result is not
                    // checked here, and failures are logged inside mlSaveSalesOrder.
                    if (oSalesOrder != null)
                    {
                        mlSaveSalesOrder(oClientInfo, mrsMarketplace, oSalesOrder, oOrderPrev);
                        oSalesOrder = null;
                    }

                    // The new ID is taken before the existence check, so for an order already
                    // linked to a sales order the remaining rows reach the else branch with
                    // oSalesOrder null: their Amazon position records are still inserted if
                    // missing, but nothing is added or saved.
                    sAmazonOrderID = sOrderID;

                    // An Amazon order whose record already points to an existing sales order is
                    // not imported again.
                    if (DataMethods.gbDBExistsPQ(oClientInfo, "1", "tdAmazonOrders ao INNER JOIN tdSalesOrders so ON  so.OrderID=ao.SalesOrderID", "AmazonOrderID=@AmazonOrderID", new QueryParams("AmazonOrderID", sOrderID)))
                    {
                        continue;
                    }

                    // Order and position records are written before the sales order is built, so
                    // they exist even if customer or header creation fails; mbAddSalesOrderPos
                    // reads stored product data from the position record.
                    mbCreateAmazonOrder(oClientInfo, oOrder, mlMarketplaceID);
                    mbCreateAmazonOrderPosition(oClientInfo, oOrder);
                    oSalesOrder = moCreateSalesOrder(oClientInfo, mrsMarketplace, oOrder);
                    oOrderPrev = oOrder;
                    if (oSalesOrder != null)
                    {
                        // If the first position cannot be added, the whole order is given up:
                        // oSalesOrder becomes null, later rows of the group add nothing and no
                        // save happens.
                        if (!mbAddSalesOrderPos(oClientInfo, oSalesOrder, oOrder))
                            oSalesOrder = null;
                    }
                }
                else
                {
                    // Further rows of the same order only add positions; a failed position drops
                    // the whole order, including the positions already gathered.
                    mbCreateAmazonOrderPosition(oClientInfo, oOrder);
                    if (oSalesOrder != null)
                    {
                        if (!mbAddSalesOrderPos(oClientInfo, oSalesOrder, oOrder))
                            oSalesOrder = null;
                    }
                }
            }

            // The last group has no following order ID to trigger its save, so it is saved here
            // after the loop.
            if (oSalesOrder != null && oOrderPrev != null)
            {
                mlSaveSalesOrder(oClientInfo, mrsMarketplace, oSalesOrder, oOrderPrev);
                oSalesOrder = null;
            }
        }

        /// <summary>
        /// Works in three steps keyed by the CallID's protocol row: request a report when the row
        /// has no ReportID yet, poll until the row carries a ReportDocumentID, then download and
        /// parse that document. Returns the parsed rows, or null when a step yields nothing or
        /// throws; exceptions are logged and mark the row FATAL.
        /// </summary>
        private List<Types.Invoicing> mGetOrderList(ClientInfo oClientInfo, string sFeedType, int lCallID)
        {

            try
            {
                // A ReportID already on the protocol row, for example when resuming with an
                // existing CallID, skips the creation request.
                string sReportID = DataMethods.gsGetDBValue(oClientInfo, mcsEntity.AmazonMWSProtocol.ReportID, mcsEntity.AmazonMWSProtocol, mcsEntity.AmazonMWSProtocol.CallID + "=" + lCallID.ToString());

                //######################## create the ReportRequest #################################
                if (sReportID.bIsNullOrEmpty())
                {
                    if (oAmazonNetConn.mbCreateReport(oClientInfo, moMarketplaceIDList,  sFeedType, sAccountID, lCallID))
                    {                        
                        // The ID is read back from the protocol row of this CallID, not from the
                        // return value of the creation call.
                        sReportID = DataMethods.gsGetDBValue(oClientInfo, mcsEntity.AmazonMWSProtocol.ReportID, mcsEntity.AmazonMWSProtocol, mcsEntity.AmazonMWSProtocol.CallID + "=" + lCallID.ToString());
                    }
                }

                //######################## Get the Report #################################
                if (sReportID.bIsNotNullOrEmpty())
                {
                    // Polling budget: up to 20 checks, sleeping 20 s first and 1 s less after each
                    // later check down to 2 s. With IN_PROGRESS every time the sleeps are 20, 19,
                    // … 3, 2, 2 s, 211 s in total; any other unfinished status doubles each sleep,
                    // up to 422 s.
                    int lTryCountMax = 20;
                    int lSleep = 20000;

                    for (int lTryCount = 0; lTryCount < lTryCountMax; lTryCount++)
                    {

                        // A failed status request ends polling, and the method returns null.
                        if (!oAmazonNetConn.mbGetReport(oClientInfo, sAccountID, sReportID, lCallID))
                            break;

                        string sReportDocumentID = DataMethods.gsGetDBValue(oClientInfo, mcsEntity.AmazonMWSProtocol.ReportDocumentID, mcsEntity.AmazonMWSProtocol, mcsEntity.AmazonMWSProtocol.CallID + "=" + lCallID.ToString());

                        if (sReportDocumentID.bIsNullOrEmpty())
                        {
                            string sProcessingStatus = DataMethods.gsGetDBValue(oClientInfo, mcsEntity.AmazonMWSProtocol.ProcessingStatus, mcsEntity.AmazonMWSProtocol, mcsEntity.AmazonMWSProtocol.CallID + "=" + lCallID.ToString());
                            // CANCELLED, FATAL and DONE without a document are final: polling
                            // stops and null is returned, so the caller records zero records.
                            if (sProcessingStatus == mclAmazonAPIRVs.ProcessingStatus.CANCELLED.ToString() || sProcessingStatus == mclAmazonAPIRVs.ProcessingStatus.FATAL.ToString()
                                || sProcessingStatus == ToolFunctionsSP.sProcessingStatus.DONE.ToString())
                                break;

                            if (sProcessingStatus == mclAmazonAPIRVs.ProcessingStatus.IN_PROGRESS.ToString())
                            {
                                Thread.Sleep(lSleep);
                            }
                            else
                            {
                                Thread.Sleep(lSleep * 2);
                            }

                            if (lSleep > 2 * 1000)
                                lSleep = lSleep - 1000;
                        }
                        else
                        {
                            //######################## Get the Report Document #################################
                            return oAmazonNetConn.moGetReportDocument(oClientInfo, sAccountID, sReportDocumentID, sFeedType);
                        }
                    }
                }
                else
                {
                    // A missing ReportID after the creation attempt is thrown so the handler below
                    // marks the protocol row FATAL; the CallID is part of the message.
                    throw new Exception(Dictionary.gsTranslate(oClientInfo, "GetReport Error: Es konnte keine ReportID gefunden werden für CallID: " + lCallID.ToString()));
                }
            }
            catch (Exception ex)
            {
                oClientInfo.LogSysEvent(ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);

                string sMsg = ToolFunctionsSP.msGetErrorMessage(ex);

                // A message containing 401 is stored as a fixed authorisation hint; any other
                // message is stored cut to 200 characters. Both updates set SuccessTime and FATAL,
                // which the caller's COALESCE then keeps.
                if (sMsg.Contains("401"))
                {
                    DataMethods2.glDBUpdate(oClientInfo, mcsEntity.AmazonMWSProtocol, mcsEntity.AmazonMWSProtocol.SuccessTime + "= " + DateTime.Now.gs2Sql(true) + "," + mcsEntity.AmazonMWSProtocol.ProcessingStatus + "='" + ToolFunctionsSP.sProcessingStatus.FATAL.ToString() + "',Error='Status 401 Unauthorized, " + Dictionary.gsTranslate(oClientInfo, "Schnittstellen-Benutzer prüfen sowie die Marktplatz Autorisierung") + "'", mcsEntity.AmazonMWSProtocol.CallID + "=" + lCallID.ToString());
                }
                else DataMethods2.glDBUpdate(oClientInfo, mcsEntity.AmazonMWSProtocol, mcsEntity.AmazonMWSProtocol.SuccessTime + "= " + DateTime.Now.gs2Sql(true) + "," + mcsEntity.AmazonMWSProtocol.ProcessingStatus + "='" + ToolFunctionsSP.sProcessingStatus.FATAL.ToString() + "'," + mcsEntity.AmazonMWSProtocol.Error + "=" + sMsg.gs2Sql(200), mcsEntity.AmazonMWSProtocol.CallID + "=" + lCallID.ToString());

            }

            return null;
        }

        /// <summary>
        /// Finds the customer in three stages: a duplicate-address match, an EU VAT number match,
        /// then a country default. Only the third stage creates a new address and customer, copied
        /// from the default or template customer it finds; the first two return an existing
        /// customer as is. Returns 0 when no template is usable or creation fails.
        /// </summary>
        private int mlGetCustomer(ClientInfo oClientInfo, Recordset rsMarketplace, DynamicObject oDynAddr, Types.Invoicing oAmazonOrder)
        {
            int lCustomerID = 0;
            string sKontaktID = string.Empty;

            // DoubleCheck fills sKontaktID with a ';'-separated list; only its first entry is
            // taken as address ID and the customer of that address is used. Example: '17;23' gives
            // address 17.
            if (DoubleCheck.gbDoubleCheck(oClientInfo, mcsEntity.Addresses.ENTITYID, oDynAddr, ref sKontaktID) && !string.IsNullOrEmpty(sKontaktID))
            {
                int lAddressID = DataTypeFunctions.glCInt(StringFunctions.Split(sKontaktID, ";")[0]);
                if (lAddressID > 0)
                {
                    lCustomerID = DataMethods.glGetDBValue(oClientInfo, mcsEntity.Customers.CustomerID, mcsEntity.Customers, mcsEntity.Customers.AddressID + "=" + lAddressID);
                }
            }

            string sVATNo = null;

            if (lCustomerID == 0)
            {
                // A VAT number is used only with registration type VAT and an ID of 1 to 15
                // characters, the same rule moCreateSalesOrder applies to the order's VATNumber.
                // sVATNo stays set for the new customer when no existing customer has it.
                if (string.Equals(oAmazonOrder.sBuyerTaxRegistrationType, "VAT", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!string.IsNullOrEmpty(oAmazonOrder.sBuyerTaxRegistrationID) && oAmazonOrder.sBuyerTaxRegistrationID.Length < 16)
                    {
                        sVATNo = oAmazonOrder.sBuyerTaxRegistrationID;

                        QueryParams Params = new QueryParams("VATNumber", sVATNo);
                        lCustomerID = DataMethods.glGetDBValuePQ(oClientInfo, mcsEntity.Customers.CustomerID, mcsEntity.Customers
                                                                            , mcsEntity.Customers.EUVATNumber + "=@VATNumber", Params);
                    }
                }
            }

            if (lCustomerID == 0)
            {
                // The country for the default lookup is the address country, or msCountry when the
                // address has none.
                string sCountry = oDynAddr.get_sProp(mcsEntity.Addresses.Country, "");
                if (sCountry.bIsNullOrEmpty())
                {
                    sCountry = msCountry;
                }

                QueryParams Params = new QueryParams("CountryID", sCountry);
                // Template search order: the country's Amazon B2B or B2C default customer
                // depending on bIsBusinessOrder, then the marketplace template customer, then the
                // country's general default.
                if (oAmazonOrder.bIsBusinessOrder)
                {
                    lCustomerID = DataMethods.glGetDBValuePQ(oClientInfo, mcsEntity.Countries.DefaultCustomerAmazonB2B
                                                                            , mcsEntity.Countries, mcsEntity.Countries.CountryID + "=@CountryID", Params);
                }
                else
                {
                    lCustomerID = DataMethods.glGetDBValuePQ(oClientInfo, mcsEntity.Countries.DefaultCustomerAmazon
                                                                            , mcsEntity.Countries, mcsEntity.Countries.CountryID + "=@CountryID", Params);
                }
                if (lCustomerID == 0)
                {
                    lCustomerID = mlTemplateCustomerID;
                }

                if (lCustomerID == 0)
                {
                    lCustomerID = DataMethods.glGetDBValuePQ(oClientInfo, mcsEntity.Countries.DefaultCustomer
                                                            , mcsEntity.Countries, mcsEntity.Countries.CountryID + "=@CountryID", Params);
                }

                // Every template found here is copied rather than returned: a new address and
                // customer are built from the template rows, overlaid with the order's address
                // values, and inserted together.
                if (lCustomerID != 0)
                {
                    int lAddressID;
                    Recordset rsAddress;
                    Recordset rsCustomer;
                    DynamicObject oDynCust;
                    int lNewAddressID;
                    string sFields;
                    string sValues;
                    string sSQL;
                    string sSQLCustomer;
                    int lNewCustID;

                    // lAddressID is the template's address; it is also the source row for the
                    // attribute copy further down.
                    lAddressID = DataMethods.glGetDBValue(oClientInfo, mcsEntity.Customers.AddressID
                        , mcsEntity.Customers, mcsEntity.Customers.CustomerID + "=" + lCustomerID.ToString());

                    rsAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", mcsEntity.Addresses
                        , mcsEntity.Addresses.AddressID + "=" + lAddressID.ToString(),
                        "", "", wfEnumDataSources.wfDataSourceClient);

                    rsCustomer = DataMethods.grsGetDBRecordset(oClientInfo, "*", mcsEntity.Customers
                        , mcsEntity.Customers.CustomerID + "=" + lCustomerID.ToString(),
                        "", "", wfEnumDataSources.wfDataSourceClient);

                    // A missing template address or customer stops creation with 0, which
                    // moCreateSalesOrder reports as no customer.
                    if (rsAddress.EOF || rsCustomer.EOF)
                    {
                        Tools.gWriteLog(oClientInfo, "Neue Adresse für Kundenanlage kann nicht erzeugt werden, Marktplatz Vorlagekunde wurde nicht gefunden (2).", "", "");
                        return 0;
                    }

                    // The marketplace customer group replaces the template's, but only when the
                    // marketplace has one.
                    if (!string.IsNullOrEmpty(rsMarketplace[mcsEntity.AmazonMarketplaces.CustomerGroup].sValue))
                        rsCustomer[mcsEntity.Customers.CustomerGroup].Value = rsMarketplace[mcsEntity.AmazonMarketplaces.CustomerGroup].sValue;

                    //neue Adresse auf Basis der aktuellen erzeugen
                    oDynCust = new DynamicObject();
                    DynamicObjectTools.gbInit(oDynCust, rsAddress);

                    // Order address values overwrite the copied template address property by
                    // property; properties the order address lacks keep the template's values.
                    for (int i = 0; i <= oDynAddr.lPropertyCount - 1; i++)
                        oDynCust.set_Prop(oDynAddr.get_oProperty(i).sName, oDynAddr.get_oProperty(i).vntValue);

                    // Matchcode is 'Name1, Name2 - City', or 'Name1 - City' without Name2, cut to
                    // 100 characters. Example: Name1 A, Name2 B, City C gives 'A, B - C'.
                    if (oDynCust.get_sProp(mcsEntity.Addresses.Name2, "").bIsNotNullOrEmpty())
                    {
                        oDynCust.set_Prop(mcsEntity.Addresses.Matchcode,
                            StringFunctions.Left(
                                oDynCust.get_sProp(mcsEntity.Addresses.Name1, "") + ", "
                                + oDynCust.get_sProp(mcsEntity.Addresses.Name2, "") + " - "
                                + oDynCust.get_sProp(mcsEntity.Addresses.City, ""), 100));
                    }
                    else
                    {
                        oDynCust.set_Prop(mcsEntity.Addresses.Matchcode,
                            StringFunctions.Left(
                                oDynCust.get_sProp(mcsEntity.Addresses.Name1, "") + " - "
                                + oDynCust.get_sProp(mcsEntity.Addresses.City, ""), 100));
                    }

                    // Change stamps are removed so the insert carries only the new creation data.
                    oDynCust.gbRemoveProperty(mcsEntity.Addresses.ChangeDate);
                    oDynCust.gbRemoveProperty(mcsEntity.Addresses.ChangeUser);

                    oDynCust.set_Prop(mcsEntity.Addresses.CreationDate, DateTime.Now);
                    oDynCust.set_Prop(mcsEntity.Addresses.CreationUser, oClientInfo.oClientProperties.sCurrentUser);

                    // New address ID and address number are drawn before the transaction below.
                    lNewAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
                    oDynCust.set_Prop(mcsEntity.Addresses.AddressID, lNewAddressID);
                    oDynCust.set_Prop(mcsEntity.Addresses.AddressNumber, BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Addresses"));

                    sFields = "";
                    sValues = "";

                    // The '1=2' query returns no rows and serves only to supply the table's
                    // columns for building the insert expression.
                    rsAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "1=2",
                        "", "", wfEnumDataSources.wfDataSourceClient);

                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oDynCust, rsAddress, "", ref sFields, ref sValues);

                    // An empty column or value list aborts with 0 before anything is written.
                    if (!string.IsNullOrEmpty(sFields) && !string.IsNullOrEmpty(sValues))
                        sSQL = "INSERT INTO tdAddresses(" + sFields + ")VALUES(" + sValues + ")";
                    else
                    {
                        Tools.gWriteLog(oClientInfo, "Neue Adresse für Kundenanlage kann nicht erzeugt werden. Fehler beim Insert.", "", "");
                        return 0;
                    }

                    //neuen Kunden auf Basis des aktuellen erzeugen
                    oDynCust = new DynamicObject();
                    DynamicObjectTools.gbInit(oDynCust, rsCustomer);

                    // The customer copy gets a new ID and points to the new address; a VAT number
                    // and tax country from the order replace the template's values.
                    lNewCustID = RecordID.glGetNextRecordID(oClientInfo, "tdCustomers");
                    oDynCust.set_Prop(mcsEntity.Customers.CustomerID, lNewCustID);
                    oDynCust.set_Prop(mcsEntity.Customers.AddressID, lNewAddressID);

                    if (!string.IsNullOrEmpty(sVATNo))
                    {
                        oDynCust.set_Prop(mcsEntity.Customers.EUVATNumber, sVATNo);
                    }

                    // The tax registration country is accepted as a CountryID first, then as an
                    // ISO2 code; when neither matches, the template's value stays.
                    if (oAmazonOrder.sBuyerTaxRegistrationCountry.bIsNotNullOrEmpty())
                    {
                        QueryParams param = new QueryParams("CountryID", oAmazonOrder.sBuyerTaxRegistrationCountry);
                        string countryID = DataMethods.gsGetDBValuePQ(oClientInfo, mcsEntity.Countries.CountryID, mcsEntity.Countries, mcsEntity.Countries.CountryID + "=@CountryID", param);
                        if (countryID.bIsNullOrEmpty())
                        {
                            countryID = DataMethods.gsGetDBValuePQ(oClientInfo, mcsEntity.Countries.CountryID, mcsEntity.Countries, mcsEntity.Countries.CountryISO2 + "=@CountryID", param);
                        }

                        if (countryID.bIsNotNullOrEmpty())
                        {
                            oDynCust.set_Prop(mcsEntity.Customers.TaxEUCountry, countryID);
                        }
                    }

                    // Number template: the marketplace's TemplateCustomerNumber, else the general
                    // webshop template, with '*' appended when missing; both empty gives '*'.
                    // Example: 'WEB' becomes 'WEB*'.
                    string sCustomerNumberPref = rsMarketplace[mcsEntity.AmazonMarketplaces.TemplateCustomerNumber].sValue;
                    if (string.IsNullOrEmpty(sCustomerNumberPref)) sCustomerNumberPref = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_WebshopCustomerNumber", "");
                    if (!string.IsNullOrEmpty(sCustomerNumberPref) && StringFunctions.Right(sCustomerNumberPref, 1) != "*")
                        sCustomerNumberPref += "*";
                    else if (string.IsNullOrEmpty(sCustomerNumberPref)) sCustomerNumberPref = "*";
                    oDynCust.set_Prop(mcsEntity.Customers.CustomerNumber, BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sCustomerNumberPref, "Customers"));

                    oDynCust.gbRemoveProperty(mcsEntity.Customers.ChangeDate);
                    oDynCust.gbRemoveProperty(mcsEntity.Customers.ChangeUser);

                    oDynCust.set_Prop(mcsEntity.Customers.CreationDate, DateTime.Now);
                    oDynCust.set_Prop(mcsEntity.Customers.CreationUser, oClientInfo.oClientProperties.sCurrentUser);

                    sFields = "";
                    sValues = "";

                    rsCustomer = DataMethods.grsGetDBRecordset(oClientInfo, "*", mcsEntity.Customers, "1=2",
                        "", "", wfEnumDataSources.wfDataSourceClient);

                    DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oDynCust, rsCustomer,
                        "", ref sFields, ref sValues);

                    if (!string.IsNullOrEmpty(sFields) && !string.IsNullOrEmpty(sValues))
                        sSQLCustomer = "INSERT INTO tdCustomers(" + sFields + ")VALUES(" + sValues + ")";
                    else
                    {
                        Tools.gWriteLog(oClientInfo, "Neuer Kunde bei Kundenanlage kann nicht erzeugt werden", "", "");
                        return 0;
                    }

                    // Address and customer are inserted in one transaction, so a failed customer
                    // insert also rolls back the address and the method returns 0.
                    try
                    {
                        oClientInfo.oDataConn.gbBeginTrans(oClientInfo);

                        DataMethods2.glDBExecute(oClientInfo, sSQL);

                        DataMethods2.glDBExecute(oClientInfo, sSQLCustomer);

                        oClientInfo.oDataConn.gbCommitTrans(oClientInfo);
                    }

                    catch (Exception ex)
                    {
                        oClientInfo.oDataConn.gbRollbackTrans(oClientInfo);
                        Tools.gWriteLog(oClientInfo, "Neukundenanlage konnte nicht durchgeführt werden: " + ex.Message, "", "");
                        return 0;
                    }

                    lCustomerID = lNewCustID;

                    #region "Überträgt Kennzeichen vorlage Kunde"

                    // Copies the template address's attribute values to the new address after the
                    // commit and outside the transaction; a failure is only logged and the new
                    // customer is still returned.
                    try
                    {
                        FastString fs = new FastString();
                        string sNewValues = "";

                        // Creates an empty attribute row for the new address when none exists, so
                        // the update below has a target row.
                        fs.bAppend("IF NOT EXISTS (SELECT * from tdAttributeValues where (EntityID=" + mcsEntity.Addresses.ENTITYID
                            + " AND RecordID = " + lNewAddressID.ToString() + ") )");
                        fs.bAppend("BEGIN ");
                        fs.bAppend("INSERT INTO tdAttributeValues ([RecordID],[EntityID]) ");
                        fs.bAppend("VALUES (" + lNewAddressID.ToString() + "," + mcsEntity.Addresses.ENTITYID + ") ");
                        fs.bAppend("END");
                        DataMethods2.glDBExecute(oClientInfo, fs.sString);

                        fs.bClear();
                        // Builds the SET list from every column of the attribute table except
                        // RecordID and EntityID, such as 'A = a2.A,B = a2.B'; STUFF removes the
                        // leading comma.
                        fs.bAppend("STUFF((SELECT ','+ COLUMN_NAME + ' = a2.' + COLUMN_NAME ");
                        fs.bAppend("FROM INFORMATION_SCHEMA.COLUMNS ");
                        fs.bAppend("WHERE TABLE_NAME = 'tdAttributeValues' AND COLUMN_NAME <> 'RecordID' AND COLUMN_NAME <> 'EntityID' ");
                        fs.bAppend("FOR XML PATH('')),1,1,'');");
                        sNewValues = DataMethods.gsGetDBValue(oClientInfo, fs.sString);

                        // Updates the new address's attribute row from the template address's row,
                        // aliased a2.
                        DataMethods2.glDBUpdate(oClientInfo, "tdAttributeValues", sNewValues,
                                        "(SELECT * FROM tdAttributeValues WHERE EntityID=" + mcsEntity.Addresses.ENTITYID
                                        + " AND RecordID = " + lAddressID.ToString() + ") as a2", "tdAttributeValues.EntityID=" + mcsEntity.Addresses.ENTITYID
                                        + " AND tdAttributeValues.RecordID = " + lNewAddressID.ToString());
                    }
                    catch (Exception ex)
                    {
                        Tools.gWriteLog(oClientInfo, "Fehler bei Übernahme der Kennzeichen des Vorlagekunden: " + ex.Message, "", "");
                    }

                    #endregion "Überträgt Kennzeichen vorlage Kunde"
                }
            }
            return lCustomerID;
        }

        /// <summary>
        /// Liefert die Adressdaten des Rechungsempfängers, ggf geteilt wenn die Splitoption gesetzt wurde
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oAmazonOrder"></param>
        /// <returns></returns>
        private DynamicObject getBuyerAddress(ClientInfo oClientInfo, Types.Invoicing oAmazonOrder)
        {
            // Builds the invoice address from the report row alone; only the country code is
            // looked up in the countries table, other values are copied as given.
            DynamicObject oDynAddr = new DynamicObject();


            // With name splitting, a business order with a company gets the company in Name1 and
            // the buyer in Name2 when they differ case-insensitively, marked not private;
            // otherwise the buyer name is split into last name (Name1) and first name (Name2),
            // marked private.
            if (mbSplitNames)
            {
                if (oAmazonOrder.bIsBusinessOrder && oAmazonOrder.sBuyerCompanyName.bIsNotNullOrEmpty())
                {
                    oDynAddr.set_Prop(mcsEntity.Addresses.Name1, StringFunctions.Left(oAmazonOrder.sBuyerCompanyName, 100));
                    if (oAmazonOrder.sBuyerName.bIsNotNullOrEmpty() && !string.Equals(oAmazonOrder.sBuyerCompanyName, oAmazonOrder.sBuyerName,StringComparison.CurrentCultureIgnoreCase))
                    {
                        oDynAddr.set_Prop(mcsEntity.Addresses.Name2, StringFunctions.Left(oAmazonOrder.sBuyerName, 100));
                    }
                    oDynAddr.set_Prop(mcsEntity.Addresses.IsPrivateAddress, 0);
                }
                else
                {
                    string sLastName = ToolFunctionsSP.msGetLastName(oAmazonOrder.sBuyerName);
                    string sFirstName = ToolFunctionsSP.msGetFirstName(oAmazonOrder.sBuyerName);

                    oDynAddr.set_Prop(mcsEntity.Addresses.Name1, StringFunctions.Left(sLastName, 100));
                    oDynAddr.set_Prop(mcsEntity.Addresses.Name2, StringFunctions.Left(sFirstName, 100));
                    oDynAddr.set_Prop(mcsEntity.Addresses.IsPrivateAddress, -1);
                }
            }
            else
            {
                // Only a null buyer name falls back to the company name; an empty buyer name is
                // kept as Name1.
                if (oAmazonOrder.sBuyerName != null) // For a Pickup Point order, <BuyerName> will not be returned for any order with a fulfillmentChannel order element equal to AFN.
                {
                    oDynAddr.set_Prop(mcsEntity.Addresses.Name1, StringFunctions.Left(oAmazonOrder.sBuyerName, 100));
                }
                else
                {
                    oDynAddr.set_Prop(mcsEntity.Addresses.Name1, StringFunctions.Left(oAmazonOrder.sBuyerCompanyName, 100));
                }
            }

            string sStreet = string.Empty;

            //FBA use CompanyName as AddressLine1 - Amazons Bug,  the Street will be always set from Adressline2
            if (!string.Equals(oAmazonOrder.sBuyerCompanyName, oAmazonOrder.sBillAddress1))
            {
                sStreet = oAmazonOrder.sBillAddress1;
            }

            // When the street comes from this fallback, Street2 is left unset.
            if (string.IsNullOrEmpty(sStreet))
            {
                sStreet = oAmazonOrder.sBillAddress2;

                if (string.IsNullOrEmpty(sStreet))
                {
                    sStreet = oAmazonOrder.sBillAddress3;

                    if (string.IsNullOrEmpty(sStreet))
                    {
                        sStreet = oAmazonOrder.sBillAddress1;
                    }
                }
            }
            else
            {
                if (oAmazonOrder.sBillAddress2.bIsNotNullOrEmpty())
                {
                    if (sStreet.Length + oAmazonOrder.sBillAddress2.Length < 101)
                    {
                        sStreet = sStreet + " " + oAmazonOrder.sBillAddress2;
                        oDynAddr.set_Prop(mcsEntity.Addresses.Street2, StringFunctions.Left(oAmazonOrder.sBillAddress3, 100));
                    }
                    else
                    {
                        oDynAddr.set_Prop(mcsEntity.Addresses.Street2, StringFunctions.Left(oAmazonOrder.sBillAddress2, 100));
                    }
                }
                else
                {
                    oDynAddr.set_Prop(mcsEntity.Addresses.Street2, StringFunctions.Left(oAmazonOrder.sBillAddress3, 100));
                }
            }

            oDynAddr.set_Prop(mcsEntity.Addresses.Street, StringFunctions.Left(sStreet, 100));
            oDynAddr.set_Prop(mcsEntity.Addresses.PostalCode, oAmazonOrder.sBillPostalCode);
            oDynAddr.set_Prop(mcsEntity.Addresses.City, oAmazonOrder.sBillCity);

            // The code is looked up as CountryID, then as ISO2; the result of the second lookup is
            // stored even when empty, so an unknown code is not copied as is.
            if (oAmazonOrder.sBillCountry.bIsNotNullOrEmpty())
            {
                QueryParams param = new QueryParams("CountryID", oAmazonOrder.sBillCountry);
                string country = DataMethods.gsGetDBValuePQ(oClientInfo, mcsEntity.Countries.CountryID, mcsEntity.Countries, mcsEntity.Countries.CountryID + "=@CountryID", param);
                if (country.bIsNullOrEmpty())
                {
                    country = DataMethods.gsGetDBValuePQ(oClientInfo, mcsEntity.Countries.CountryID, mcsEntity.Countries, mcsEntity.Countries.CountryISO2 + "=@CountryID", param);
                }

                oDynAddr.set_Prop(mcsEntity.Addresses.Country, country);
            }

            oDynAddr.set_Prop(mcsEntity.Addresses.EMail, oAmazonOrder.sBuyerEmail);

            // This phone value is treated as a marker for no phone number and stored as empty.
            if (oAmazonOrder.sBuyerPhone == "000-0000-000")
            { //conversation sign "no phone number"
                oDynAddr.set_Prop(mcsEntity.Addresses.PhoneNr, "");
            }
            else
            {
                oDynAddr.set_Prop(mcsEntity.Addresses.PhoneNr, oAmazonOrder.sBuyerPhone);
            }

            return oDynAddr;
        }

        /// <summary>
        /// Liefert die Adressdaten des Lieferempfängers, ggf geteilt wenn die Splitoption gesetzt wurde
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oAmazonOrder"></param>
        /// <returns></returns>
        private DynamicObject getShipAddress(ClientInfo oClientInfo, Types.Invoicing oAmazonOrder)
        {
            DynamicObject oDynAddr = new DynamicObject();


            if (mbSplitNames)
            {
                string sLastName = ToolFunctionsSP.msGetLastName(oAmazonOrder.sRecipientName);
                string sFirstName = ToolFunctionsSP.msGetFirstName(oAmazonOrder.sRecipientName);

                oDynAddr.set_Prop(mcsEntity.Addresses.Name1, StringFunctions.Left(sLastName, 100));
                oDynAddr.set_Prop(mcsEntity.Addresses.Name2, StringFunctions.Left(sFirstName, 100));
                oDynAddr.set_Prop(mcsEntity.Addresses.IsPrivateAddress, -1);
            }
            else
            {
                oDynAddr.set_Prop(mcsEntity.Addresses.Name1, StringFunctions.Left(oAmazonOrder.sRecipientName, 100));
            }

            string sStreet = string.Empty;

            //FBA use CompanyName as AddressLine1 - Amazons Bug,  the Street will be always set from Adressline2
            if (!string.Equals(oAmazonOrder.sBuyerCompanyName, oAmazonOrder.sShipAddress1))
            {
                sStreet = oAmazonOrder.sShipAddress1;
            }

            if (string.IsNullOrEmpty(sStreet))
            {
                sStreet = oAmazonOrder.sShipAddress2;

                if (string.IsNullOrEmpty(sStreet))
                {
                    sStreet = oAmazonOrder.sShipAddress3;

                    if (string.IsNullOrEmpty(sStreet))
                    {
                        sStreet = oAmazonOrder.sShipAddress1;
                    }
                }
            }
            else
            {
                if (oAmazonOrder.sShipAddress2.bIsNotNullOrEmpty())
                {
                    if (sStreet.Length + oAmazonOrder.sShipAddress2.Length < 101)
                    {
                        sStreet = sStreet + " " + oAmazonOrder.sShipAddress2;
                        oDynAddr.set_Prop(mcsEntity.Addresses.Street2, StringFunctions.Left(oAmazonOrder.sShipAddress3, 100));
                    }
                    else
                    {
                        oDynAddr.set_Prop(mcsEntity.Addresses.Street2, StringFunctions.Left(oAmazonOrder.sShipAddress2, 100));
                    }
                }
                else
                {
                    oDynAddr.set_Prop(mcsEntity.Addresses.Street2, StringFunctions.Left(oAmazonOrder.sShipAddress3, 100));
                }
            }

            oDynAddr.set_Prop(mcsEntity.Addresses.Street, StringFunctions.Left(sStreet, 100));
            oDynAddr.set_Prop(mcsEntity.Addresses.PostalCode, oAmazonOrder.sShipPostalCode);
            oDynAddr.set_Prop(mcsEntity.Addresses.City, oAmazonOrder.sShipCity);

            if (oAmazonOrder.sShipCountry.bIsNotNullOrEmpty())
            {
                QueryParams param = new QueryParams("CountryID", oAmazonOrder.sShipCountry);
                string country = DataMethods.gsGetDBValuePQ(oClientInfo, mcsEntity.Countries.CountryID, mcsEntity.Countries, mcsEntity.Countries.CountryID + "=@CountryID", param);
                if (country.bIsNullOrEmpty())
                {
                    country = DataMethods.gsGetDBValuePQ(oClientInfo, mcsEntity.Countries.CountryID, mcsEntity.Countries, mcsEntity.Countries.CountryISO2 + "=@CountryID", param);
                }

                oDynAddr.set_Prop(mcsEntity.Addresses.Country, country);
            }

            oDynAddr.set_Prop(mcsEntity.Addresses.PhoneNr, oAmazonOrder.sShipPhone);

            return oDynAddr;
        }

        /// <summary>
        /// Builds the unsaved header for the first row of an order. Returns null, with a log entry,
        /// when no customer is found, the order object or order type cannot be initialised, or the
        /// customer cannot be set.
        /// </summary>
        private SalesOrder moCreateSalesOrder(ClientInfo oClientInfo, Recordset rsMarketplace, Types.Invoicing oAmazonOrder)
        {
            DynamicObject oDynAddr = new DynamicObject();
            DynamicObject oDynObj = new DynamicObject();
            oDynObj.set_Prop(mcsEntity.AmazonOrders.AmazonOrderID, oAmazonOrder.sOrderID);
            oDynObj.set_Prop("AmazonOrder", oAmazonOrder);
            oDynObj.set_Prop("oDynAddr", oDynAddr);
            // Before-event handlers can fill oDynAddr to supply the buyer address; only an address
            // left without properties is built from the report row.
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazonSP", "ProcessAmazonAdress", "", oDynObj);
            if (oDynAddr.lPropertyCount == 0)
            {
                oDynAddr = getBuyerAddress(oClientInfo, oAmazonOrder);
            }

            // Set again so after-event handlers see the address actually used, which may be a new
            // object from getBuyerAddress.
            oDynObj.set_Prop(mcsEntity.AmazonOrders.AmazonOrderID, oAmazonOrder.sOrderID);
            oDynObj.set_Prop("AmazonOrder", oAmazonOrder);
            oDynObj.set_Prop("oDynAddr", oDynAddr);
            SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesAmazonSP", "ProcessAmazonAdress", "", oDynObj);

            int lCustomerID = mlGetCustomer(oClientInfo, rsMarketplace, oDynAddr, oAmazonOrder);

            if (lCustomerID == 0)
            {
                string sMsg1 = Dictionary.gsTranslate(oClientInfo, "Neue Adresse für Kundenanlage kann nicht erzeugt werden, Marktplatz Vorlagekunde wurde nicht gefunden");
                ToolFunctionsSP.mWriteOrderLog(oClientInfo, sMsg1, oAmazonOrder.sOrderID);
                return null;
            }

            // The SalesOrder is created before its before-event, so handlers receive the same
            // instance that gbNew then initialises.
            SalesOrder oSalesOrder = new SalesOrder();
            DynamicObject oDynObj2 = new DynamicObject();
            oDynObj2.set_Prop(mcsEntity.AmazonOrders.AmazonOrderID, oAmazonOrder.sOrderID);
            oDynObj2.set_Prop("SalesOrder", oSalesOrder);
            oDynObj2.set_Prop("AmazonOrder", oAmazonOrder);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazonSP", "CreateSalesOrder", "", oDynObj2);
            // A failed gbNew ends creation before any order type or customer is set.
            if (!oSalesOrder.gbNew(oClientInfo))
            {
                string sMsg1 = Dictionary.gsTranslate(oClientInfo, "Neues Belegobjekt konnte nicht erzeugt werden", "");
                ToolFunctionsSP.mWriteOrderLog(oClientInfo, sMsg1, oAmazonOrder.sOrderID);
                return null;
            }

            int lOrderTypeID;
            int lPaymentCondition;
            string sShipmentCondition;

            // MFN rows use the marketplace's order type, payment and shipment condition; all other
            // rows use the FBA variants of these settings.
            if (oAmazonOrder.bMFN)
            {
                lOrderTypeID = rsMarketplace[mcsEntity.AmazonMarketplaces.OrderTypeID].lValue;
                lPaymentCondition = rsMarketplace[mcsEntity.AmazonMarketplaces.PaymentCondition].lValue;
                sShipmentCondition = rsMarketplace[mcsEntity.AmazonMarketplaces.ShipmentCondName].sValue;
            }
            else
            {
                lOrderTypeID = rsMarketplace[mcsEntity.AmazonMarketplaces.FBAOrderTypeID].lValue;
                lPaymentCondition = rsMarketplace[mcsEntity.AmazonMarketplaces.FBAPaymentCondition].lValue;
                sShipmentCondition = rsMarketplace[mcsEntity.AmazonMarketplaces.FBAShipmentCondName].sValue;
            }

            // An order type that cannot be initialised ends creation with null.
            if (!oSalesOrder.gbInitOrderType(oClientInfo, lOrderTypeID, true))
            {
                string sMsg1 = Dictionary.gsTranslate(oClientInfo, "Belegtyp konnte nicht initialisiert werden");
                ToolFunctionsSP.mWriteOrderLog(oClientInfo, sMsg1, oAmazonOrder.sOrderID);
                return null;
            }

            // A failed customer assignment is also written to the Amazon order's ErrMsg, so the
            // stored order shows the reason.
            if (!SalesOrderMethods.gbSetCustomer(oClientInfo, oSalesOrder, lCustomerID))
            {
                string sMsg1 = Dictionary.gsTranslate(oClientInfo, "Kunde konnte dem Beleg nicht zugeordnet werden", "");

                QueryParams oParams = new QueryParams("AmazonOrderID", oAmazonOrder.sOrderID);
                oParams.AddParamString("Msg", sMsg1);
                DataMethods2.glDBUpdatePQ(oClientInfo, mcsEntity.AmazonOrders, mcsEntity.AmazonOrders.ErrMsg + "=@Msg", "AmazonOrderID=@AmazonOrderID", oParams);

                Tools.gWriteLog(oClientInfo, sMsg1, "Customers", lCustomerID.ToString());
                return null;
            }

            // Names are compared as 'Name2 Name1', or Name1 alone, against the header values taken
            // over from the customer. Example: Name1 B, Name2 A gives 'A B'.
            string sName2A, sName2B;
            if (oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.Name2, "").bIsNullOrEmpty())
            {
                sName2A = oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.Name1, "");
            }
            else
            {
                sName2A = oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.Name2, "") + " " + oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.Name1, "");
            }

            if (oDynAddr.get_sProp(mcsEntity.Addresses.Name2, "").bIsNullOrEmpty())
            {
                sName2B = oDynAddr.get_sProp(mcsEntity.Addresses.Name1, "");
            }
            else
            {
                sName2B = oDynAddr.get_sProp(mcsEntity.Addresses.Name2, "") + " " + oDynAddr.get_sProp(mcsEntity.Addresses.Name1, "");
            }

            // The PA fields are filled unless name and street both match case-insensitively, and
            // they are filled whenever the city differs; an address equal to the customer's leaves
            // them empty.
            if (!(string.Equals(sName2A, sName2B, StringComparison.InvariantCultureIgnoreCase) && oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.Street, "").ToLower() == oDynAddr.get_sProp(mcsEntity.Addresses.Street, "").ToLower()) || oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.City, "").ToLower() != oDynAddr.get_sProp(mcsEntity.Addresses.City, "").ToLower())
            {
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.PAName1, oDynAddr.get_sProp(mcsEntity.Addresses.Name1, ""));
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.PAName2, oDynAddr.get_sProp(mcsEntity.Addresses.Name2, ""));
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.PAStreet, oDynAddr.get_sProp(mcsEntity.Addresses.Street, ""));
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.PAStreet2, oDynAddr.get_sProp(mcsEntity.Addresses.Street2, ""));
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.PACity, oDynAddr.get_sProp(mcsEntity.Addresses.City, ""));
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.PAPostalCode, oDynAddr.get_sProp(mcsEntity.Addresses.PostalCode, ""));
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.PACountry, oDynAddr.get_sProp(mcsEntity.Addresses.Country, ""));
            }

            // The SA fields come from the ship address, only when a recipient name exists, by the
            // same comparison against the customer header.
            if (oAmazonOrder.sRecipientName.bIsNotNullOrEmpty())
            {
                DynamicObject oSADynAddr = getShipAddress(oClientInfo, oAmazonOrder);

                if (oSADynAddr.get_sProp(mcsEntity.Addresses.Name2, "").bIsNullOrEmpty())
                {
                    sName2B = oSADynAddr.get_sProp(mcsEntity.Addresses.Name1, "");
                }
                else
                {
                    sName2B = oSADynAddr.get_sProp(mcsEntity.Addresses.Name2, "") + " " + oSADynAddr.get_sProp(mcsEntity.Addresses.Name1, "");
                }

                if (!(string.Equals(sName2A, sName2B, StringComparison.InvariantCultureIgnoreCase) && oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.Street, "").ToLower() == oSADynAddr.get_sProp(mcsEntity.Addresses.Street, "").ToLower()) || oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.City, "").ToLower() != oSADynAddr.get_sProp(mcsEntity.Addresses.City, "").ToLower())
                {
                    oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.SAName1, oSADynAddr.get_sProp(mcsEntity.Addresses.Name1, ""));
                    oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.SAName2, oSADynAddr.get_sProp(mcsEntity.Addresses.Name2, ""));
                    oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.SAStreet, oSADynAddr.get_sProp(mcsEntity.Addresses.Street, ""));
                    oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.SAStreet2, oSADynAddr.get_sProp(mcsEntity.Addresses.Street2, ""));
                    oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.SACity, oSADynAddr.get_sProp(mcsEntity.Addresses.City, ""));
                    oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.SAPostalCode, oSADynAddr.get_sProp(mcsEntity.Addresses.PostalCode, ""));
                    oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.SACountry, oSADynAddr.get_sProp(mcsEntity.Addresses.Country, ""));
                }
            }

            // Taxation and tax country are derived from the customer and the SA country, only when
            // the order carries an SA country.
            if (oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.SACountry, "").bIsNotNullOrEmpty())
            {
                string sTaxCountry = "";
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.Taxation, Tax.glGetCustomerDeliveryTax(oClientInfo, lCustomerID, oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.SACountry, ""), ref sTaxCountry));
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.TaxEUCountry, sTaxCountry);
            }

            // When either order state is configured, OrderStateGen is used, replaced by
            // OrderStateID when the buyer address has neither street line.
            if (rsMarketplace[mcsEntity.AmazonMarketplaces.OrderStateGen].lValue > 0 || rsMarketplace[mcsEntity.AmazonMarketplaces.OrderStateID].lValue > 0)
            {
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.ManualOrderState, rsMarketplace[mcsEntity.AmazonMarketplaces.OrderStateGen].lValue);
                if (string.IsNullOrEmpty(oDynAddr.get_sProp(mcsEntity.Addresses.Street, "")) && string.IsNullOrEmpty(oDynAddr.get_sProp(mcsEntity.Addresses.Street2, "")))
                {
                    oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.ManualOrderState, rsMarketplace[mcsEntity.AmazonMarketplaces.OrderStateID].lValue);
                }
            }

            oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.DivisionNr, rsMarketplace[mcsEntity.AmazonMarketplaces.DivisionNr].lValue);

            // The report currency is set only when it exists in the currencies table; otherwise
            // the value already on the order stays.
            if (oAmazonOrder.sCurrency.bIsNotNullOrEmpty()
                && DataMethods.gbDBExistsPQ(oClientInfo, mcsEntity.Currencies.CurrUnit, mcsEntity.Currencies,
                                            mcsEntity.Currencies.CurrUnit + "=@CurrUnit", new QueryParams("CurrUnit", oAmazonOrder.sCurrency)))
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.CurrUnit, oAmazonOrder.sCurrency);

            // OrderDate is the purchase day, or today when the row has no purchase date;
            // BookingDate is today in every case.
            DateTime dtNow = DateTime.Now;
            if (oAmazonOrder.dtPurchaseDate > DateTime.MinValue)
                dtNow = oAmazonOrder.dtPurchaseDate;

            oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.OrderDate, dtNow.Date);

            if (oAmazonOrder.dtPaymentsDate > DateTime.MinValue)
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.ValutaDate, oAmazonOrder.dtPaymentsDate.Date);

            oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.BookingDate, DateTime.Today);

            // FBA orders get the marketplace warehouse as consignment warehouse when one is
            // configured.
            if (!oAmazonOrder.bMFN && rsMarketplace[mcsEntity.AmazonMarketplaces.WarehouseID].lValue != 0)
            {
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.ConsignmentWarehouse, rsMarketplace[mcsEntity.AmazonMarketplaces.WarehouseID].lValue);
            }

            // Prime orders use OrderSourcePrime when the marketplace defines it; all others use
            // OrderSource.
            if (rsMarketplace[mcsEntity.AmazonMarketplaces.OrderSourcePrime].sValue.bIsNotNullOrEmpty() && oAmazonOrder.bIsPrime)
            {
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.OrderSource, rsMarketplace[mcsEntity.AmazonMarketplaces.OrderSourcePrime].sValue);
            }
            else
            {
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.OrderSource, rsMarketplace[mcsEntity.AmazonMarketplaces.OrderSource].sValue);
            }

            // The payment condition is applied only when configured (above 0); otherwise the order
            // keeps what it has.
            if (lPaymentCondition > 0)
                SalesOrderMethods.gbSetPayment(oClientInfo, oSalesOrder, lPaymentCondition);

            // Without a marketplace shipment condition the customer's is used; mlSaveSalesOrder
            // needs a condition to find the shipping fee product.
            if (sShipmentCondition.bIsNotNullOrEmpty())
            {
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.ShipmentCondition, sShipmentCondition);
            }
            else
            {
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.ShipmentCondition,
                     DataMethods.gsGetDBValue(oClientInfo, mcsEntity.Customers.ShipmentCondition
                    , mcsEntity.Customers, mcsEntity.Customers.CustomerID + "=" + lCustomerID.ToString()));
            }

            // ReferenceOrderNumber holds the Amazon order ID or the purchase order number,
            // depending on the client property.
            if (mbAmazonOrderIDToReferenceOrderNumber)
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.ReferenceOrderNumber, oAmazonOrder.sOrderID);
            else oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.ReferenceOrderNumber, oAmazonOrder.sPurchaseOrderNumber);

            if (mbAmazonOrderIDToPaymentRefInfo)
            {
                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.PaymentRefInfo, oAmazonOrder.sOrderID);
            }

            oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.PriceType, "-1"); // einmalig Preise runden + brutto keine

            // Same VAT rule as in mlGetCustomer: type VAT and an ID of 1 to 15 characters.
            if (string.Equals(oAmazonOrder.sBuyerTaxRegistrationType, "VAT", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!string.IsNullOrEmpty(oAmazonOrder.sBuyerTaxRegistrationID) && oAmazonOrder.sBuyerTaxRegistrationID.Length < 16)
                {
                    oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.VATNumber, oAmazonOrder.sBuyerTaxRegistrationID);
                }
            }

            // The memo lists every raw name and address field of the row, so values lost by
            // splitting or shortening stay visible; email and phone only when present.
            if (rsMarketplace[mcsEntity.AmazonMarketplaces.FullAdressMemoText].bValue)
            {
                StringBuilder sbMemo = new StringBuilder("Amazon SP-API Full Adress");
                sbMemo.Append(Environment.NewLine);
                sbMemo.Append("BuyerName: " + oAmazonOrder.sBuyerName + Environment.NewLine);
                sbMemo.Append("BuyerCompanyName: " + oAmazonOrder.sBuyerCompanyName + Environment.NewLine);
                sbMemo.Append("Bill Adressline1: " + oAmazonOrder.sBillAddress1 + Environment.NewLine);
                sbMemo.Append("Bill Adressline2: " + oAmazonOrder.sBillAddress2 + Environment.NewLine);
                sbMemo.Append("Bill Adressline3: " + oAmazonOrder.sBillAddress3 + Environment.NewLine);
                sbMemo.Append("Bill PostalCode: " + oAmazonOrder.sBillPostalCode + Environment.NewLine);
                sbMemo.Append("Bill City: " + oAmazonOrder.sBillCity + Environment.NewLine);
                sbMemo.Append("Bill Country: " + oAmazonOrder.sBillCountry + Environment.NewLine);
                sbMemo.Append("RecipientName: " + oAmazonOrder.sRecipientName + Environment.NewLine);
                sbMemo.Append("Ship Adressline1: " + oAmazonOrder.sShipAddress1 + Environment.NewLine);
                sbMemo.Append("Ship Adressline2: " + oAmazonOrder.sShipAddress2 + Environment.NewLine);
                sbMemo.Append("Ship Adressline3: " + oAmazonOrder.sShipAddress3 + Environment.NewLine);
                sbMemo.Append("Ship PostalCode: " + oAmazonOrder.sShipPostalCode + Environment.NewLine);
                sbMemo.Append("Ship City: " + oAmazonOrder.sShipCity + Environment.NewLine);
                sbMemo.Append("Ship Country: " + oAmazonOrder.sShipCountry + Environment.NewLine);

                if (oAmazonOrder.sBuyerEmail.bIsNotNullOrEmpty())
                {
                    sbMemo.Append("EMail: " + oAmazonOrder.sBuyerEmail + Environment.NewLine);
                }

                if (oAmazonOrder.sBuyerPhone.bIsNotNullOrEmpty())
                {
                    sbMemo.Append("PhoneNr: " + oAmazonOrder.sBuyerPhone + Environment.NewLine);
                }

                oSalesOrder.oMember.set_Prop(mcsEntity.SalesOrders.MemoText, sbMemo.ToString());
            }

            return oSalesOrder;
        }

        /// <summary>
        /// Fügt dem Belegobjekt die Position per addnew hinzu
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oSalesOrder"></param>
        /// <param name="oAmazonOrder"></param>
        /// <returns></returns>
        private bool mbAddSalesOrderPos(ClientInfo oClientInfo, SalesOrder oSalesOrder, Types.Invoicing oAmazonOrder)
        {
            // Appends one position for a report row to the unsaved order. Product and variant come
            // from the stored Amazon position record, else from msFindProduct and the GetProductID
            // event. Returns false when no product is found and text positions are not allowed, or
            // when the position cannot be created; the caller then drops the order.
            int lProductID = 0;
            int lVariantID = 0;
            bool bFBAProduct = false;

            // A product already stored on the Amazon position record, matched by order item ID,
            // takes precedence over any SKU search.
            Recordset rsOrder = DataMethods.grsGetDBRecordsetPQ(oClientInfo, "*", mcsEntity.AmazonOrderPos, mcsEntity.AmazonOrderPos.AmazonOrderItemCode + "=@ItemCode", new QueryParams("ItemCode", oAmazonOrder.sOrderItemID));

            if (!rsOrder.EOF)
            {
                lProductID = rsOrder[mcsEntity.AmazonOrderPos.ProductID].lValue;
                lVariantID = rsOrder[mcsEntity.AmazonOrderPos.VariantID].lValue;
                bFBAProduct = rsOrder[mcsEntity.AmazonOrderPos.IsFBAProduct].bValue;
            }

            if (lProductID == 0)
            {
                string sReturn = msFindProduct(oClientInfo, oAmazonOrder);

                DynamicObject oDynObj = new DynamicObject();
                oDynObj.set_Prop(mcsEntity.AmazonOrders.AmazonOrderID, oAmazonOrder.sOrderID);
                oDynObj.set_Prop("AmazonOrderItemID", oAmazonOrder.sOrderItemID);
                oDynObj.set_Prop("AmazonOrder", oAmazonOrder);
                oDynObj.set_Prop("Product", sReturn);

                // Handlers may replace the 'productID;variantID;fbaFlag' string; it is used only
                // when it has at least three parts. Example: '123;45;0' gives product 123 and
                // variant 45.
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazonSP", "GetProductID", "", oDynObj);
                sReturn = oDynObj.get_sProp("Product", "");

                if (sReturn.bIsNotNullOrEmpty())
                {
                    string[] nRet = StringFunctions.Split(sReturn, ";");
                    if (nRet.Length > 2)
                    {
                        lProductID = DataTypeFunctions.glCInt(nRet[0]);
                        lVariantID = DataTypeFunctions.glCInt(nRet[1]);
                        bFBAProduct = DataTypeFunctions.gbCBool(nRet[2]);
                    }
                }
            }

            wfEnumSalesPosTypes oEnuPosType;

            // An unmatched SKU is logged; with AllowManualPosType a text position is created
            // instead of failing.
            if (lProductID == 0)
            {
                string sMsg1 = Dictionary.gsTranslate(oClientInfo, "Artikel konnte nicht zugeordnet werden") + ": " + oAmazonOrder.sSKU;

                if (oSalesOrder.lOrderID > 0)
                    ToolFunctionsSP.mWriteOrderLog(oClientInfo, sMsg1, oAmazonOrder.sOrderID, oSalesOrder.lOrderID);
                else
                {
                    ToolFunctionsSP.mWriteOrderLog(oClientInfo, sMsg1, oAmazonOrder.sOrderID);
                }

                if (mbAllowManualPosType)
                {
                    oEnuPosType = wfEnumSalesPosTypes.wfSalesPosText;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                oEnuPosType = wfEnumSalesPosTypes.wfSalesPosProduct;
            }

            // The index equals the current position count, so the new position is appended at the
            // end.
            int lPos = oSalesOrder.Positions.lCount();
            SalesOrderPos oPos = null;
            // A failed or empty position creation returns false, which drops the whole order in
            // mImportOrderList.
            if (!SalesOrderPosMethods2.gbNewPos2NoSave(oClientInfo, oSalesOrder, lPos, oEnuPosType, lProductID, out oPos) || oPos == null)
            {
                string sMsg1 = Dictionary.gsTranslate(oClientInfo, "Artikel konnte nicht geladen werden") + ": " + oAmazonOrder.sSKU;
                ToolFunctionsSP.mWriteOrderLog(oClientInfo, sMsg1, oAmazonOrder.sOrderID);
                return false;
            }

            // The name is only written for text positions: with '<' into PosText; up to 100
            // characters into Name1; up to 200 split 100/rest into Name1 and Name2; longer into
            // Name1 (first 100) and PosText (full). Example: 150 characters give Name1 0–99 and
            // Name2 100–149.
            if (oAmazonOrder.sProductName.bIsNotNullOrEmpty())
            {
                if (lProductID == 0)
                {
                    if (oAmazonOrder.sProductName.Contains("<")) //HTML content
                        oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.PosText, oAmazonOrder.sProductName);
                    else
                    {
                        if (oAmazonOrder.sProductName.Length <= 100)
                            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.Name1, oAmazonOrder.sProductName);
                        else if (oAmazonOrder.sProductName.Length <= 200)
                        {
                            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.Name1, oAmazonOrder.sProductName.Substring(0, 100));
                            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.Name2, oAmazonOrder.sProductName.Substring(100));
                        }
                        else
                        {
                            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.Name1, oAmazonOrder.sProductName.Substring(0, 100));
                            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.PosText, oAmazonOrder.sProductName);
                        }
                    }
                }
            }

            // Non-MFN rows add the item tax to the item price, then the total is divided by the
            // quantity. Example FBA: price 20, tax 3.80, quantity 2 gives PriceS 23.80 and Price
            // 11.90. Quantity 0 keeps the total as price.
            decimal cPrice = oAmazonOrder.cItemPrice;
            if (!oAmazonOrder.bMFN)
            {
                cPrice += oAmazonOrder.cItemTax;
            }

            if (oAmazonOrder.lQuantity != 0)
            {
                oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.Quantity, oAmazonOrder.lQuantity);
                oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.Price, cPrice / oAmazonOrder.lQuantity);
            }
            else
            {
                oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.Price, cPrice);
            }

            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.PriceS, cPrice);
            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.Discount, 0);

            //set taxkey
            if (oAmazonOrder.cItemTax != 0)
            {
                // The rate of the position's tax key is compared with the rate implied by the row,
                // round(100 × tax ÷ (price − tax), 1). Example: price 23.80 and tax 3.80 give net
                // 20 and 19.0.
                int lTaxKey = oPos.oMember.get_lProp(mcsEntity.SalesOrderPos.TaxKey, 0);
                decimal cTaxRate = 0;
                decimal cTaxAmount = 0;
                if (lTaxKey > 0)
                {
                    cTaxRate = Math.Round(Tax.gcGetTaxRate2(oClientInfo, lTaxKey), 1);
                }

                decimal cNetAmount = cPrice - oAmazonOrder.cItemTax;
                if (cNetAmount != 0)
                {
                    cTaxAmount = Math.Round(100 * oAmazonOrder.cItemTax / cNetAmount, 1);
                }

                // Only a positive implied rate differing from the key's rate (a key of 0 counts as
                // rate 0) starts a key search; a found key is set only if its own rounded rate
                // equals the implied one, otherwise the original key stays.
                if (cTaxAmount > 0 && Math.Round(cTaxRate - cTaxAmount, 1) != 0)
                {
                    string sTaxKey = ZUGFeRDMethods.gsGetTaxKey(oClientInfo, cTaxAmount);

                    if (!string.IsNullOrEmpty(sTaxKey))
                    {
                        int lTaxRateKey = DataTypeFunctions.glCInt(sTaxKey);
                        decimal cCheckTaxRate = Math.Round(Tax.gcGetTaxRate2(oClientInfo, lTaxRateKey), 1);
                        if (cCheckTaxRate == cTaxAmount)
                        {
                            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.TaxKey, lTaxRateKey);
                        }
                    }
                }
            }

            // AmazonPosID links the position back to its Amazon position record after saving; the
            // shipping and promotion amounts are kept per position and summed into extra positions
            // by mlSaveSalesOrder.
            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.AmazonPosID, oAmazonOrder.sOrderItemID);

            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.ShippingPrice, oAmazonOrder.cShippingPrice);
            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.ShippingTax, oAmazonOrder.cShippingTax);
            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.ShipPromotionDiscount, oAmazonOrder.cShipPromotionDiscount);
            oPos.oMember.set_Prop(mcsEntity.SalesOrderPos.ItemPromotionDiscount, oAmazonOrder.cItemPromotionDiscount);

            // With ResolveChargeAndSerialForFBA on FBA rows, stock is assigned: serial-number
            // products by serials, charge products by charges, others by their variant alone.
            if (!oAmazonOrder.bMFN && mbResolveChargeAndSerial)
            {
                bool isSerial = DataMethods.gbDBExists(oClientInfo, "d." + mcsEntity.Dimensions.DimensionID, $@"{mcsEntity.ProductDimensions} pd INNER JOIN {mcsEntity.Dimensions} d ON pd.{mcsEntity.ProductDimensions.DimensionID}=d.{mcsEntity.Dimensions.DimensionID} INNER JOIN {mcsEntity.DimensionTypes} dt ON d.{mcsEntity.Dimensions.DimensionType}=dt.{mcsEntity.DimensionTypes.DimensionTypeID}"
                        , "pd." + mcsEntity.ProductDimensions.ProductID + "=" + lProductID.ToString()
                        + " AND dt." + mcsEntity.DimensionTypes.IsSerialNumber + "<>0");
                if (isSerial)
                {
                    int lLastVariant = -1;
                    SalesOrderPosVar oPosVariant = null;

                    // Stock rows are limited to the product, the main variant (0 when none) and,
                    // when set, the marketplace warehouse.
                    string sWhere = $"sm.{mcsEntity.StockMain.ProductID}=" + lProductID.ToString()
                                    + $" AND ISNULL(pv.{mcsEntity.ProductVariants.MainVariantID},0)=" + lVariantID.ToString();

                    if (mlWarehouseID != 0)
                        sWhere = DataTools.gsClauseAnd(sWhere, $"sw.{mcsEntity.StockWarehouses.WarehouseID}=" + mlWarehouseID.ToString());

                    // Reads page 1 with a page size equal to the position quantity, so at most
                    // that many serial numbers, ordered by variant and ident group.
                    Recordset rsSerial = DataMethods.grsGetDBRecordsetPage(oClientInfo, 1, oPos.oMember.get_lProp(mcsEntity.SalesOrderPos.Quantity, 0), $"sw.{mcsEntity.StockWarehouses.VariantID},ssn.{mcsEntity.StockSerialNumbers.IdentGroup}"
                                , $"{mcsEntity.StockMain} sm INNER JOIN {mcsEntity.StockWarehouses} sw ON sm.{mcsEntity.StockMain.StockMainID}=sw.{mcsEntity.StockWarehouses.StockMainID} INNER JOIN {mcsEntity.StockSerialNumbers} ssn ON ssn.{mcsEntity.StockSerialNumbers.StockWarehouseID}=sw.{mcsEntity.StockWarehouses.StockWarehouseID} LEFT JOIN {mcsEntity.ProductVariants} pv ON sm.{mcsEntity.StockMain.ProductID}=pv.{mcsEntity.ProductVariants.ProductID} AND sw.{mcsEntity.StockWarehouses.VariantID}=pv.{mcsEntity.ProductVariants.VariantID}", sWhere
                                , "", "sw." + mcsEntity.StockWarehouses.VariantID + " ASC,ssn." + mcsEntity.StockSerialNumbers.IdentGroup + " ASC", wfEnumDataSources.wfDataSourceClient);

                    // Adjacent rows of one variant form one variant entry whose quantity counts
                    // its serials. Example: quantity 3 with rows (v5,s1), (v5,s2), (v7,s9) gives
                    // variant 5 with 2 serials and variant 7 with 1. Fewer rows than the quantity
                    // assign only what was found.
                    while (!rsSerial.EOF)
                    {
                        if (lLastVariant == -1)
                            //hier wird die Variante auch direkt gesetzt
                            lLastVariant = rsSerial[mcsEntity.StockWarehouses.VariantID].lValue;
                        else if (lLastVariant != rsSerial[mcsEntity.StockWarehouses.VariantID].lValue)
                        {
                            oPos.Variants.Add(oPosVariant);
                            lLastVariant = rsSerial[mcsEntity.StockWarehouses.VariantID].lValue;
                            oPosVariant = null;
                        }

                        if (oPosVariant == null)
                        {
                            oPosVariant = new SalesOrderPosVar();
                            oPosVariant.oMember.set_Prop(mcsEntity.SalesOrderPosVar.VariantID, rsSerial[mcsEntity.StockSerialNumbers.VariantID].lValue);
                        }

                        //wir tragen auch den Sernr Datensatz gleich ein
                        oPosVariant.SerialNumbers.Add(rsSerial[mcsEntity.StockSerialNumbers.IdentGroup].lValue);

                        oPosVariant.oMember.set_Prop(mcsEntity.SalesOrderPosVar.Quantity, oPosVariant.oMember.get_lProp(mcsEntity.SalesOrderPosVar.Quantity, 0) + 1);

                        rsSerial.MoveNext();
                    }

                    // The last open variant entry has no following variant change to add it, so it
                    // is added here.
                    if (oPosVariant != null)
                    {
                        oPos.Variants.Add(oPosVariant);
                        oPosVariant = null;
                    }
                }
                else
                {
                    bool isCharge = DataMethods.gbDBExists(oClientInfo, "d." + mcsEntity.Dimensions.DimensionID, $@"{mcsEntity.ProductDimensions} pd INNER JOIN {mcsEntity.Dimensions} d ON pd.{mcsEntity.ProductDimensions.DimensionID}=d.{mcsEntity.Dimensions.DimensionID} INNER JOIN {mcsEntity.DimensionTypes} dt ON d.{mcsEntity.Dimensions.DimensionType}=dt.{mcsEntity.DimensionTypes.DimensionTypeID}"
                        , "pd." + mcsEntity.ProductDimensions.ProductID + "=" + lProductID.ToString()
                        + " AND dt." + mcsEntity.DimensionTypes.IsCharge + "<>0");
                    if (isCharge)
                    {
                        // Charges are used by earliest expiry, then creation date and charge ID,
                        // only where DeliveryLock is 0. Example: quantity 5 with charges holding 3
                        // and 4 takes 3 from the first and 2 from the second.
                        decimal cSumQuantity = oPos.oMember.get_cProp(mcsEntity.SalesOrderPos.Quantity, 0);

                        SalesOrderPosVar oPosVariant = null;

                        string sWhere = $"c.{mcsEntity.Charges.DeliveryLock}" + "=0";

                        sWhere = DataTools.gsClauseAnd(sWhere, $"sm.{mcsEntity.StockMain.ProductID}=" + lProductID.ToString()
                                        + $" AND ISNULL(pv.{mcsEntity.ProductVariants.MainVariantID},0)=" + lVariantID.ToString());

                        if (mlWarehouseID != 0)
                            sWhere = DataTools.gsClauseAnd(sWhere, $"sw.{mcsEntity.StockWarehouses.WarehouseID}=" + mlWarehouseID.ToString());

                        Recordset rsCharges = DataMethods.grsGetDBRecordset(oClientInfo, $"sw.{mcsEntity.StockWarehouses.VariantID},sw.{mcsEntity.StockWarehouses.WarehouseQuantity}"
                            , $"{mcsEntity.StockMain} sm INNER JOIN {mcsEntity.StockWarehouses} sw ON sm.{mcsEntity.StockMain.StockMainID}=sw.{mcsEntity.StockWarehouses.StockMainID} LEFT JOIN {mcsEntity.ProductVariants} pv ON sm.{mcsEntity.StockMain.ProductID}=pv.{mcsEntity.ProductVariants.ProductID} AND sw.{mcsEntity.StockWarehouses.VariantID}=pv.{mcsEntity.ProductVariants.VariantID} LEFT JOIN {mcsEntity.DimensionCombinations} dc ON sw.{mcsEntity.StockWarehouses.VariantID}=dc.{mcsEntity.DimensionCombinations.VariantID} LEFT JOIN {mcsEntity.Charges} c ON c.{mcsEntity.Charges.ProductID}=sm.{mcsEntity.StockMain.ProductID} AND dc.{mcsEntity.DimensionCombinations.DimensionValueID}=c.{mcsEntity.Charges.ChargeID}", sWhere
                            , "", "c." + mcsEntity.Charges.ExpirationDate + " ASC, c." + mcsEntity.Charges.CreationDate + " ASC, c." + mcsEntity.Charges.ChargeID + " ASC", wfEnumDataSources.wfDataSourceClient);

                        // The loop ends once the quantity is covered or the rows run out; any rest
                        // gets no charge entry.
                        while (!rsCharges.EOF && cSumQuantity != 0)
                        {
                            decimal cUseQuantity;
                            if (cSumQuantity <= rsCharges[mcsEntity.StockWarehouses.WarehouseQuantity].cValue)
                                cUseQuantity = cSumQuantity;
                            else cUseQuantity = rsCharges[mcsEntity.StockWarehouses.WarehouseQuantity].cValue;

                            oPosVariant = new SalesOrderPosVar();
                            oPosVariant.oMember.set_Prop(mcsEntity.SalesOrderPosVar.VariantID, rsCharges[mcsEntity.StockWarehouses.VariantID].lValue);
                            oPosVariant.oMember.set_Prop(mcsEntity.SalesOrderPosVar.Quantity, cUseQuantity);

                            //positionen sind schon geadded, die menge wird aber verringert
                            oPos.Variants.Add(oPosVariant);

                            cSumQuantity = cSumQuantity - cUseQuantity;

                            rsCharges.MoveNext();
                        }
                    }
                    else if (lVariantID > 0)
                    {
                        // A variant product without serial or charge handling gets one variant
                        // entry for the full quantity; the weight refresh is called directly
                        // because the entry is added to the collection directly.
                        SalesOrderPosVar oPosVariant = new SalesOrderPosVar();
                        oPosVariant.oMember.set_Prop(mcsEntity.SalesOrderPosVar.VariantID, lVariantID);
                        oPosVariant.oMember.set_Prop(mcsEntity.SalesOrderPosVar.Quantity, oAmazonOrder.lQuantity);
                        oPos.Variants.Add(oPosVariant);

                        //run the weight refresh manual
                        SalesOrderPosMethods.gbRefreshPosVariantsWeight(oClientInfo, oPos);
                    }
                }
            }
            else if (lVariantID > 0)
            {
                // Same single variant entry for MFN rows, or for FBA rows when charge and serial
                // resolution is off.
                SalesOrderPosVar oPosVariant = new SalesOrderPosVar();
                oPosVariant.oMember.set_Prop(mcsEntity.SalesOrderPosVar.VariantID, lVariantID);
                oPosVariant.oMember.set_Prop(mcsEntity.SalesOrderPosVar.Quantity, oAmazonOrder.lQuantity);
                oPos.Variants.Add(oPosVariant);

                //run the weight refresh manual
                SalesOrderPosMethods.gbRefreshPosVariantsWeight(oClientInfo, oPos);
            }

            return true;
        }

        /// <summary>
        /// Searches active products for the row's SKU and stops at the first hit: FBA SKUs of
        /// Amazon variants (non-MFN only), Amazon variant SKUs, FBA then regular SKUs of Amazon
        /// products, variant EAN, product EAN, unit EAN, unit variant EAN, product number, variant
        /// add number. Returns 'productID;variantID;fbaFlag', '0;0;0' when nothing matches or the
        /// SKU is empty.
        /// </summary>
        private static string msFindProduct(ClientInfo oClientInfo, Types.Invoicing oAmazonOrder)
        {
            int lProductID = 0;
            int lVarinatID = 0;
            int lFBAProduct = 0;

            string sSKU = oAmazonOrder.sSKU;
            bool bMFN = oAmazonOrder.bMFN;

            if (!string.IsNullOrEmpty(sSKU))
            {
                QueryParams Params = new QueryParams("SKU", sSKU);

                // Variant and product are read by two queries with the same filter.
                if (!bMFN)
                {
                    lVarinatID = DataMethods.glGetDBValuePQ(oClientInfo, mcsEntity.AmazonProductVariants.VariantID, mcsEntity.AmazonProductVariants, mcsEntity.AmazonProductVariants.InActive
                                                            + "=0 AND " + mcsEntity.AmazonProductVariants.FBASKU + "=@SKU", Params);

                    lProductID = DataMethods.glGetDBValuePQ(oClientInfo, mcsEntity.AmazonProductVariants.ProductID, mcsEntity.AmazonProductVariants, mcsEntity.AmazonProductVariants.InActive
                                                            + "=0 AND " + mcsEntity.AmazonProductVariants.FBASKU + "=@SKU", Params);
                }

                //Varianten ohne MFN- und FBA-Kennzeichen über die SKU suchen
                if (lVarinatID == 0)
                {
                    // Reached when no variant came from the FBA SKU; the product is read only when
                    // this variant lookup succeeds.
                    lVarinatID = DataMethods.glGetDBValuePQ(oClientInfo, mcsEntity.AmazonProductVariants.VariantID, mcsEntity.AmazonProductVariants, mcsEntity.AmazonProductVariants.InActive
                                                             + "=0 AND " + mcsEntity.AmazonProductVariants.SKU + "=@SKU", Params);
                    if (lVarinatID != 0)
                    {
                        lProductID = DataMethods.glGetDBValuePQ(oClientInfo, mcsEntity.AmazonProductVariants.ProductID, mcsEntity.AmazonProductVariants, mcsEntity.AmazonProductVariants.InActive
                                                                + "=0 AND " + mcsEntity.AmazonProductVariants.SKU + "=@SKU", Params);
                    }
                }

                if (lProductID == 0)
                {
                    if (!bMFN)
                    {
                        lProductID = DataMethods.glGetDBValuePQ(oClientInfo, mcsEntity.AmazonProducts.ProductID, mcsEntity.AmazonProducts, mcsEntity.AmazonProducts.IsActive
                                                             + "=-1 AND " + mcsEntity.AmazonProducts.FBASKU + "=@SKU", Params);
                    }



                    if (lProductID == 0)
                    {
                        lProductID = DataMethods.glGetDBValuePQ(oClientInfo, mcsEntity.AmazonProducts.ProductID, mcsEntity.AmazonProducts, mcsEntity.AmazonProducts.IsActive
                                                            + "=-1 AND " + mcsEntity.AmazonProducts.SKU + "=@SKU", Params);

                        //EAN bei den Varianten prüfen vorrangig
                        if (lProductID == 0)
                        {
                            // A variant EAN is checked before the product EAN, so a variant is set
                            // whenever a variant matches.
                            lVarinatID = DataMethods.glGetDBValuePQ(oClientInfo, "pv." + mcsEntity.ProductVariants.VariantID, mcsEntity.ProductVariants + " pv INNER JOIN " + mcsEntity.Products + " p ON pv.ProductID=p.ProductID AND p.InActive=0", "pv." + mcsEntity.ProductVariants.EANNumber
                                                                            + "=@SKU", Params);

                            if (lVarinatID != 0)
                            {
                                lProductID = DataMethods.glGetDBValuePQ(oClientInfo, "pv." + mcsEntity.ProductVariants.ProductID, mcsEntity.ProductVariants + " pv INNER JOIN " + mcsEntity.Products + " p ON pv.ProductID=p.ProductID AND p.InActive=0", "pv." + mcsEntity.ProductVariants.EANNumber
                                                                                + "=@SKU", Params);
                            }

                            if (lProductID == 0)
                            {
                                lProductID = DataMethods.glGetDBValuePQ(oClientInfo, mcsEntity.Products.ProductID, mcsEntity.Products, mcsEntity.Products.InActive
                                                                + "=0 AND " + mcsEntity.Products.EANNumber + "=@SKU", Params);
                                if (lProductID == 0)
                                {
                                    lProductID = DataMethods.glGetDBValuePQ(oClientInfo, "pu.ProductID", mcsEntity.ProductUnits + " pu INNER JOIN " + mcsEntity.Products + " p ON pu.ProductID=p.ProductID AND p.InActive=0", "pu.UnitEANNumber=@SKU", Params);
                                    if (lProductID == 0)
                                    {
                                        lProductID = DataMethods.glGetDBValuePQ(oClientInfo, "puv.ProductID", mcsEntity.ProductUnitVariants + " puv INNER JOIN " + mcsEntity.Products + " p ON puv.ProductID=p.ProductID AND p.InActive=0", "puv.UnitEANNumber=@SKU", Params);
                                        if (lProductID != 0)
                                        {
                                            lVarinatID = DataMethods.glGetDBValuePQ(oClientInfo, "puv.VariantID", mcsEntity.ProductUnitVariants + " puv INNER JOIN " + mcsEntity.Products + " p ON puv.ProductID=p.ProductID AND p.InActive=0", "puv.UnitEANNumber=@SKU", Params);
                                        }
                                        else
                                        {

                                            // When the SKU ends with the configured FBA extension,
                                            // compared case-insensitively, the extension is cut
                                            // off for the number searches and the flag becomes -1.
                                            // Example: extension '-F' and SKU '100-F' search for
                                            // '100'.
                                            string sFBAExtension = Tools.gsGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.FBAProductNumberExtension.ToString());
                                            if (sFBAExtension.Length > 0 && StringFunctions.Right(sSKU, sFBAExtension.Length).ToLower() == sFBAExtension.ToLower())
                                            {
                                                //try search again without the extension for FBA Labels
                                                lFBAProduct = -1;
                                                sSKU = StringFunctions.Left(sSKU, sSKU.Length - sFBAExtension.Length);
                                                Params = new QueryParams("SKU", sSKU);
                                            }


                                            //Nummern vergleichen
                                            lProductID = DataMethods.glGetDBValuePQ(oClientInfo, mcsEntity.Products.ProductID, mcsEntity.Products, mcsEntity.Products.InActive
                                                                    + "=0 AND " + mcsEntity.Products.ProductNumber + "=@SKU", Params);

                                            // Only when the product number does not match are
                                            // variant add numbers tried.
                                            if (lProductID == 0)
                                            {
                                                string sWhere1 = "p." + mcsEntity.Products.InActive + "=0 AND ";

                                                // With IsVariantAddNumber the SKU is matched against
                                                // product number + delimiter + add number, such as
                                                // '100' + '-' + 'B' = '100-B'; otherwise against the
                                                // add number alone.
                                                if (Tools.glGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.IsVariantAddNumber.ToString(), 0) != 0)
                                                {
                                                    string VariantDelimiter = Tools.gsGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.VariantDelimiter.ToString());
                                                    sWhere1 += "(p." + mcsEntity.Products.ProductNumber + " + " + DataTools.gsStr2Sql(VariantDelimiter) + " + pv." + mcsEntity.ProductVariants.AddNumber + ")=@SKU";
                                                }
                                                else
                                                {
                                                    sWhere1 += "pv." + mcsEntity.ProductVariants.AddNumber + "=@SKU";
                                                }

                                                lProductID = DataMethods.glGetDBValuePQ(oClientInfo, "p." + mcsEntity.Products.ProductID, mcsEntity.Products + " p INNER JOIN " + mcsEntity.ProductVariants + " pv ON p.ProductID=pv.ProductID", sWhere1, Params);
                                                if (lProductID != 0)
                                                    lVarinatID = DataMethods.glGetDBValuePQ(oClientInfo, "pv." + mcsEntity.ProductVariants.VariantID, mcsEntity.Products + " p INNER JOIN " + mcsEntity.ProductVariants + " pv ON p.ProductID=pv.ProductID", sWhere1, Params);

                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

            }

            // The flag part is -1 only when the FBA extension was cut off; product 0 is treated as
            // not found by mbAddSalesOrderPos.
            return lProductID.ToString() + ";" + lVarinatID.ToString() + ";" + lFBAProduct.ToString();
        }

        /// <summary>
        /// speichert das Belegejekt und liefert die OrderID, Lieferpositionen werden gleich ertellt
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="rsMarketplace"></param>
        /// <param name="oSalesOrder"></param>
        /// <returns></returns>
        private int mlSaveSalesOrder(ClientInfo oClientInfo, Recordset rsMarketplace, SalesOrder oSalesOrder, Types.Invoicing oAmazonOrder)
        {
            // Completes and saves one order: adds shipping and discount positions from the
            // per-position amounts, saves the order, tries its delivery, and writes the new IDs
            // back to the Amazon order and position records. Returns the order ID, -1 when saving
            // gave no ID, or the ID reached so far when an exception was caught.
            int lOrderID = 0;

            try
            {

                //Versandartikel und Discounts buchen
                if (oSalesOrder.Positions.lCount() > 0)
                {

                    //discounts und shipping in die Positionen ziehen (Dummypos)
                    decimal cShippingTotal = 0;
                    decimal cShipDiscTotal = 0;
                    decimal cItemDiscTotal = 0;
                    // Shipping, shipment discount and item discount are summed over all positions
                    // so each becomes one extra position. Example: shipping 4.90 and 0 on two
                    // positions give one shipping position of 4.90.
                    foreach (SalesOrderPos oSalesPos in oSalesOrder.Positions)
                    {

                        cShippingTotal += oSalesPos.oMember.get_cProp(mcsEntity.SalesOrderPos.ShippingPrice, 0);
                        cShipDiscTotal += oSalesPos.oMember.get_cProp(mcsEntity.SalesOrderPos.ShipPromotionDiscount, 0);
                        cItemDiscTotal += oSalesPos.oMember.get_cProp(mcsEntity.SalesOrderPos.ItemPromotionDiscount, 0);

                    }

                    bool bRenumberPos = false;
                    if (cShippingTotal > 0)
                    {
                        // Shipping is booked only when its total is positive, the order has a
                        // shipment condition and that condition has a fee product; otherwise no
                        // shipping position is added.
                        string strShipmentCondition = oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.ShipmentCondition, "");
                        if (!string.IsNullOrEmpty(strShipmentCondition))
                        {
                            int lShipmentFee = DataMethods.glGetDBValue(oClientInfo, mcsEntity.ShipmentConditions.ShipmentCondProductID
                                , mcsEntity.ShipmentConditions, mcsEntity.ShipmentConditions.ShipmentCondName + "=" + strShipmentCondition.gs2Sql());

                            if (lShipmentFee > 0)
                            {
                                //wird in AmazonOrderController runtergerechnet wenn amazon warensteuerfrei geben hat
                                //aber das taxkey in shippingtax mitgegeben haben ...
                                if (ToolFunctionsSP.mbAddSalesOrderPos(oClientInfo, oSalesOrder, cShippingTotal, lShipmentFee))
                                {
                                    bRenumberPos = true;
                                }
                                else
                                {
                                    string sMsg1 = Dictionary.gsTranslate(oClientInfo, "Der Versandartikel konnte nicht gesetzt werden");
                                    ToolFunctionsSP.mWriteOrderLog(oClientInfo, sMsg1, oAmazonOrder.sOrderID);
                                }
                            }
                        }
                    }


                    // Non-zero discount totals are booked on the marketplace's discount products;
                    // without such a product no discount position is added.
                    if (cItemDiscTotal != 0)
                    {
                        int lDiscProductID = rsMarketplace[mcsEntity.AmazonMarketplaces.PromotionDiscProductID].lValue;
                        if (lDiscProductID != 0)
                        {
                            if (ToolFunctionsSP.mbAddSalesOrderPos(oClientInfo, oSalesOrder, cItemDiscTotal, lDiscProductID))
                            {
                                bRenumberPos = true;
                            }
                            else
                            {
                                string sMsg1 = Dictionary.gsTranslate(oClientInfo, "Der Promotiondiscount Artikel konnte nicht gesetzt werden");
                                ToolFunctionsSP.mWriteOrderLog(oClientInfo, sMsg1, oAmazonOrder.sOrderID);
                            }
                        }
                    }

                    if (cShipDiscTotal != 0)
                    {
                        int lDiscProductID = rsMarketplace[mcsEntity.AmazonMarketplaces.ShipmentDiscProductID].lValue;
                        if (lDiscProductID != 0)
                        {
                            if (ToolFunctionsSP.mbAddSalesOrderPos(oClientInfo, oSalesOrder, cShipDiscTotal, lDiscProductID))
                            {
                                bRenumberPos = true;
                            }
                            else
                            {
                                string sMsg1 = Dictionary.gsTranslate(oClientInfo, "Der Versanddiscount Artikel konnte nicht gesetzt werden");
                                ToolFunctionsSP.mWriteOrderLog(oClientInfo, sMsg1, oAmazonOrder.sOrderID);
                            }
                        }
                    }

                    // Renumbering runs once, and only when at least one extra position was added.
                    if (bRenumberPos)
                    {
                        SalesOrderMethods.gbRenumberPos(oClientInfo, oSalesOrder);
                    }
                }

                DynamicObject oDynObj6 = new DynamicObject();
                oDynObj6.set_Prop(mcsEntity.AmazonOrders.AmazonOrderID, oAmazonOrder.sOrderID);
                oDynObj6.set_Prop("SalesOrder", oSalesOrder);
                oDynObj6.set_Prop("AmazonOrder", oAmazonOrder);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "SalesAmazonSP", "SaveSalesOrder", "", oDynObj6);
                // A before-event handler may replace the SalesOrder object; the object returned by
                // the event is the one saved.
                oSalesOrder = (SalesOrder)oDynObj6.get_oProp("SalesOrder");

                lOrderID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder);

                int lDeliveryID = 0;

                try
                {
                    //save the delivery if AutoDelivery was set, use CalcDelv function for trigger delv also on other orders types
                    lDeliveryID = SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oSalesOrder, true);
                }
                catch (Exception ex)
                {
                    oClientInfo.LogSysEvent(ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    //cannot create delivery, lets create the order only, we don't stop the import
                }

                bool bNotify = false;
                // Without a delivery ID, the order's message plus the current error text is stored
                // on the Amazon order, the error text only when it differs once line breaks are
                // removed; the stored text is cut to 255 characters.
                if (lDeliveryID == 0)
                {
                    string sMessage1 = oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.Message, "");
                    if (oClientInfo.oErrors.sErrText().Length > 0
                        && StringFunctions.Replace(oClientInfo.oErrors.sErrText(), "\r\n", "", true)
                            != StringFunctions.Replace(oSalesOrder.oMember.get_sProp(mcsEntity.SalesOrders.Message, ""), "\r\n", "", true))
                    {
                        sMessage1 += oClientInfo.oErrors.sErrText();
                    }

                    DataMethods2.glDBUpdate(oClientInfo, mcsEntity.AmazonOrders
                        , mcsEntity.AmazonOrders.ErrMsg + "=" + DataTools.gsStr2Sql(sMessage1, 255)
                        , mcsEntity.AmazonOrders.AmazonOrderID + "=" + DataTools.gsStr2Sql(oAmazonOrder.sOrderID, 50));

                    // A saved order without delivery creates a task for the marketplace's
                    // notification user, or the client property user, in the current user's
                    // language (default 'D'); bNotify passes this to the after-event.
                    if (lOrderID > 0)
                    {
                        bNotify = true;
                        string sUser = rsMarketplace[mcsEntity.AmazonMarketplaces.NotificationUser].sValue;
                        //Anwender zur Benachrichtigung aus dem Marktplatz, sonst aus der alten Eigenschaft
                        if (string.IsNullOrEmpty(sUser)) sUser = Tools.gsGetAmazonProperty(oClientInfo, Tools.sClientPropertyName.NotificationUser.ToString(), "");
                        if (!string.IsNullOrEmpty(sUser))
                        {
                            string sTaskLang = DataMethods.gsGetDBValue(oClientInfo, mcsEntity.Users.UserLanguage, mcsEntity.Users, mcsEntity.Users.UserInitials + "=" + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser), "D", wfEnumDataSources.wfDataSourceSystem);
                            Tasks.glCreateEntityTask(oClientInfo, Dictionary.gsTranslate(oClientInfo, "Amazonbestellung konnte nicht verarbeitet werden", sTaskLang), sUser, "SalesOrders", lOrderID, "");
                        }
                    }

                }

                // No order ID is logged and returns -1, skipping the after-event and all ID
                // write-back.
                if (lOrderID == 0)
                {
                    string sMsg1 = Dictionary.gsTranslate(oClientInfo, "Belege konnte nicht erzeugt werden");
                    ToolFunctionsSP.mWriteOrderLog(oClientInfo, sMsg1, oAmazonOrder.sOrderID);
                    return -1;
                }

                oDynObj6.set_Prop(mcsEntity.AmazonOrders.AmazonOrderID, oAmazonOrder.sOrderID);
                oDynObj6.set_Prop("SalesOrder", oSalesOrder);
                oDynObj6.set_Prop("AmazonOrder", oAmazonOrder);
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "SalesAmazonSP", "CreateSalesOrder", DataTypeFunctions.gsCStr(bNotify), oDynObj6);

                string sKeys;

                // The Amazon order gets the sales order ID, and FBA orders are flagged IsFBAOrder
                // -1.
                sKeys = mcsEntity.AmazonOrders.SalesOrderID + "=" + lOrderID.ToString();

                if (!oAmazonOrder.bMFN)
                {
                    sKeys += "," + mcsEntity.AmazonOrders.IsFBAOrder + "=-1";
                }

                DataMethods2.glDBUpdatePQ(oClientInfo, mcsEntity.AmazonOrders, sKeys, "AmazonOrderID=@AmazonOrderID", new QueryParams("AmazonOrderID", oAmazonOrder.sOrderID));

                //SalesOrderPosID in Amazonposition schreiben
                foreach (SalesOrderPos oDelvPos in oSalesOrder.Positions)
                {

                    //store amazon child positions ID
                    SalesOrderPosChild oChildPos = oDelvPos.oActChildPosition;
                    // Positions are matched to Amazon position records by AmazonPosID: first the
                    // child position ID is written, then, when the position has an ID,
                    // SalesOrderPosID is overwritten with it and MainPosID set, so the order
                    // position wins when both exist.
                    if (oChildPos != null)
                    {
                        if (oChildPos.oMember.get_lProp(mcsEntity.SalesOrderPosChild.OrderChildPosID, 0) > 0)
                        {
                            DataMethods2.glDBUpdatePQ(oClientInfo, mcsEntity.AmazonOrderPos, mcsEntity.AmazonOrderPos.SalesOrderPosID + "=@DeliveryChildPosID"
                                , mcsEntity.AmazonOrderPos.AmazonOrderItemCode + "=@Code", new QueryParams("DeliveryChildPosID", oChildPos.oMember.get_lProp(mcsEntity.SalesOrderPosChild.OrderChildPosID, 0))
                                                                        .AddParamString("Code", oChildPos.oParent.oMember.get_sProp(mcsEntity.SalesOrderPos.AmazonPosID, "")));
                        }
                    }

                    if (oDelvPos.oMember.get_lProp(mcsEntity.SalesOrderPos.OrderPosID, 0) > 0)
                    {
                        DataMethods2.glDBUpdatePQ(oClientInfo, mcsEntity.AmazonOrderPos, mcsEntity.AmazonOrderPos.SalesOrderPosID + "=@OrderPosID"
                            + "," + mcsEntity.AmazonOrderPos.SalesMainPosID + "=@MainPosID"
                            , mcsEntity.AmazonOrderPos.AmazonOrderItemCode + "=@Code", new QueryParams("OrderPosID", oDelvPos.oMember.get_lProp(mcsEntity.SalesOrderPos.OrderPosID, 0))
                                                                        .AddParamInt("MainPosID", oDelvPos.oMember.get_lProp(mcsEntity.SalesOrderPos.MainPosID, 0))
                                                                        .AddParamString("Code", oDelvPos.oMember.get_sProp(mcsEntity.SalesOrderPos.AmazonPosID, "")));
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged against the order, and the ID reached so far is returned,
                // 0 when saving had not finished.
                oClientInfo.LogSysEvent(ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                ToolFunctionsSP.mWriteOrderLog(oClientInfo, ex.Message, oAmazonOrder.sOrderID);
            }
            return lOrderID;
        }

        /// <summary>
        /// Es wird der Eintrag ergänzt, falls nicht vorhanden
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oAmazonOrder"></param>
        /// <param name="lMarketplaceID"></param>
        /// <returns></returns>
        private bool mbCreateAmazonOrder(ClientInfo oClientInfo, Types.Invoicing oAmazonOrder, int lMarketplaceID)
        {
            // An existing record gets a new LastAmazonChange and a cleared ErrMsg, so errors of an
            // earlier attempt disappear; a new record gets CreationDate and LastAmazonChange set
            // to now. Insert errors are only logged, and every path returns true.
            QueryParams oParams = new QueryParams("AmazonOrderID", oAmazonOrder.sOrderID);
            oParams.AddParamDateTime("Date", DateTime.Now);

            if (DataMethods.gbDBExistsPQ(oClientInfo, mcsEntity.AmazonOrders.AmazonOrderID, mcsEntity.AmazonOrders, mcsEntity.AmazonOrders.AmazonOrderID + "=@AmazonOrderID", oParams))
            {
                DataMethods2.glDBUpdatePQ(oClientInfo, mcsEntity.AmazonOrders, mcsEntity.AmazonOrders.LastAmazonChange + "=@Date,"
                        + mcsEntity.AmazonOrders.ErrMsg + "=NULL", "AmazonOrderID=@AmazonOrderID", oParams);
            }
            else
            {
                try
                {
                    oParams.AddParamInt("MarketplaceID", lMarketplaceID);
                    DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdAmazonOrders(AmazonOrderID,MarketplaceID,CreationDate,ChangeDate,LastSubmitDate,LastAmazonChange)" +
                                                            "VALUES(@AmazonOrderID,@MarketplaceID,@Date,NULL,NULL,@Date)", oParams);
                }
                catch (Exception ex)
                {
                    oClientInfo.LogSysEvent(ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    string sMsg1 = Dictionary.gsTranslate(oClientInfo, "Beim Importieren von Amazon Beleg ist ein Fehler aufgetreten") + ": " + ex.Message;
                    ToolFunctionsSP.mWriteOrderLog(oClientInfo, sMsg1, oAmazonOrder.sOrderID);
                }
            }
            return true;
        }

        /// <summary>
        /// Es wird der Eintrag ergänzt, falls nicht vorhanden
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="oAmazonOrder"></param>
        /// <returns></returns>
        private bool mbCreateAmazonOrderPosition(ClientInfo oClientInfo, Types.Invoicing oAmazonOrder)
        {
            // Inserts the record once per order item ID with order ID, SKU and a title cut to 250
            // characters; an existing record is left untouched, so stored product IDs and links
            // survive. Insert errors are only logged, and every path returns true.
            QueryParams oParams = new QueryParams("AmazonOrderItemCode", oAmazonOrder.sOrderItemID);

            if (!DataMethods.gbDBExistsPQ(oClientInfo, mcsEntity.AmazonOrderPos.AmazonOrderItemCode, mcsEntity.AmazonOrderPos, mcsEntity.AmazonOrderPos.AmazonOrderItemCode + "=@AmazonOrderItemCode", oParams))
            {
                try
                {
                    oParams.AddParamString("AmazonOrderID", oAmazonOrder.sOrderID);
                    oParams.AddParamString("SKU", oAmazonOrder.sSKU);
                    oParams.AddParamString("Title", StringFunctions.Left(oAmazonOrder.sProductName, 250));
                    DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdAmazonOrderPos (AmazonOrderItemCode,AmazonOrderID,SKU,Title) VALUES(@AmazonOrderItemCode,@AmazonOrderID,@SKU,@Title)", oParams);
                }
                catch (Exception ex)
                {
                    oClientInfo.LogSysEvent(ex.ToString(), wfEnumEventLogEntryTypes.wfEventLogEntryTypeError);
                    string sMsg1 = Dictionary.gsTranslate(oClientInfo, "Beim Importieren von Amazon Beleg ist ein Fehler aufgetreten") + ": " + ex.Message;
                    ToolFunctionsSP.mWriteOrderLog(oClientInfo, sMsg1, oAmazonOrder.sOrderID);
                }
            }
            return true;
        }

        /// <summary>
        /// Throttle check for this web service and the current mlMarketplaceID, made before a new
        /// protocol row is registered.
        /// </summary>
        public bool gbCallPossible(ClientInfo oClientInfo)
        {
            return Tools.gbNextCallPossible(oClientInfo, WEBSERVICE, string.Empty, mlMarketplaceID);
        }

        #endregion "Private"
    }
}
