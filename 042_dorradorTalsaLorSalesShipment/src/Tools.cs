/*
 * Helper routines for shipment handling: they build the selection clause and batch strings for DPD
 * transactions, write carrier and webhook log rows, and refresh and read the DPD auth token. They
 * also store downloaded label PDFs against an order, check an order before carrier shipment
 * creation, turn package contents into shipment-cost positions, and manage packages, package
 * positions and SSCC numbers. Every member is static and keeps no state in memory; all shared
 * state lives in tables such as tdSalesOrderPackages, tdSalesOrderPackagePos, tdShipmentCarriers
 * and tdShipmentCarrierLog. Many failures are reported through a carrier log row or
 * oClientInfo.oErrors rather than an exception. The package calls chain: glAddPackage creates the
 * package row, glstAddPackagePosition expands to order positions and calls glAddPackagePosition
 * for each, then refreshes the package's total weight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using dorrador.TalsaLor.Base.ProductUnits;
using dorrador.TalsaLor.Sales.Orders;
using dorrador.FrontendApp.Print;
using dorrador.Sys.Data;
using dorrador.Sys.Document;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.Sys.Permissions;
using System.Net;
using dorrador.TalsaLor.Sales.Shipment.DPDShipmentService;
using dorrador.TalsaLor.Sales.Shipment.DPDParcelLifeCycleService;
using static dorrador.TalsaLor.Sales.Shipment.DPDLogin;
using static dorrador.TalsaLor.Sales.Orders.PublicEnums;
using PublicEnums = dorrador.Sys.Data.PublicEnums;

namespace dorrador.TalsaLor.Sales.Shipment
{
    /// <summary>
    /// Holds only static members, so it is never instantiated for state; every call works directly
    /// against the client database given by its ClientInfo.
    /// </summary>
    public class Tools
    {
        #region DPD
        // Erstellt der der Artikelnummer und der Liefermenge eine Datenbank-Clause für die Versandaufträge. 
        public static string msGetDPDClause(ClientInfo oClientInfo, string sItems)
        {
            // The start value is replaced below; the clause is built from the order IDs found in
            // sItems.
            string sClause = "";
            List<string> lstOrderIDs = new List<string>();
            // Each comma-separated element is trimmed of spaces and single quotes and kept only if
            // it parses as an integer, so "'12', 15,abc" yields 12 and 15. A null sItems is
            // treated like an empty string.
            foreach (string sItem in (sItems ?? "").Split(','))
            {
                if (int.TryParse(sItem.Trim().Trim('\''), out int lOrderID))
                {
                    lstOrderIDs.Add(lOrderID.ToString());
                }
            }
            // With no valid ID the list becomes IN (NULL), which matches no row, so bad input
            // selects nothing instead of every order. Example: sItems "7,8" gives
            // "tdSalesOrders.OrderID IN (7,8)".
            sClause = "tdSalesOrders.OrderID IN (" + (lstOrderIDs.Count > 0 ? string.Join(",", lstOrderIDs) : "NULL") + ")";
            // The ID list is then combined through gsClauseAnd with three more conditions: the bit
            // with value 2 in StateOutput must be set, the order must be in the current client's
            // division, and the shipment carrier must be DPD.
            sClause = sClause.gsClauseAnd("(StateOutput & 2)<>0");
            sClause = sClause.gsClauseAnd("tdSalesOrders.DivisionNr=" + oClientInfo.oClientProperties.lDivisionNr.ToString());
            sClause = sClause.gsClauseAnd("tdShipmentCarriers.ShipmentCarrier='DPD'");
            return sClause;
        }
        // Trennt den String, der über die DPD-Transaktionen:SM und SD übergeben wurde in eine Liste auf. 
        // Trennzeichen ist ein Semikolon
        public static List<string> oStringToList(string sParams)
        {
            // Split keeps empty entries, so "a;;b" gives three items with an empty middle one and
            // a trailing semicolon gives a trailing empty item. A null sParams throws
            // NullReferenceException.
            return sParams.Split(';').ToList();
        }
        // Konvertiert die Liste der Belege und Lieferpositionen in ein String. Das Trennzeichen Semikolon trennt die Belege, das Trennzeichen Bindestrich (-) die Positonen
        public static string sListToString(List<string> sParams, int lBatchSize)
        {
            // Items are grouped lBatchSize at a time: '-' joins items inside a group and ';'
            // starts a new group. Example with batch size 2 and a,b,c,d,e: i=0 appends a, i=1
            // appends -b, i=2 appends ;c, i=3 appends -d, i=4 appends ;e, giving "a-b;c-d;e".
            FastString oFString = new FastString();
            int i = 0;
            foreach (var item in sParams)
            {
                // The modulo runs only once i is above 0, so a one-item list works with any batch
                // size, but for a longer list a batch size of 0 throws DivideByZeroException.
                // Batch size 1 puts every item in its own group, as in "a;b;c".
                if (i > 0 && i % lBatchSize != 0)
                {
                    // Trennzeichen zwischen den Positionen
                    oFString.bAppend("-");
                    oFString.bAppend(item);
                }
                else
                {
                    // Trennzeichen zwischen den Belegen
                    if (i > 0 && i % lBatchSize == 0)
                    {
                        oFString.bAppend(";");
                    }
                    oFString.bAppend(item);
                }
                // The counter advances for every item, so the group boundaries depend only on an
                // item's position in the list and not on its content.
                i++;
            }
            // An empty list appends nothing, so the result is whatever an untouched FastString
            // returns.
            return oFString.sString;
        }
        #endregion
        #region Carrier Functions

        //Schreibt einen Fehlereintrag ins Versandprotokoll
        public static bool bWriteCarrierErrorLog(ClientInfo oClientInfo, string sIdentifcationID, string sEntryText, string sErrorCode, string sCarrierName)
        {
            //passende Funktion aufrufen
            bWriteCarrierLog(oClientInfo, sIdentifcationID, sEntryText, sErrorCode, sCarrierName);
            //immer true, sonst bricht Funktion ab
            return true;
        }
        //Für alle Fehlermeldungen aller Versanddienstleister
        public static bool bWriteCarrierLog(ClientInfo oClientInfo, string sIdentifcationID, string sEntryText, string sErrorCode, string sCarrierName, bool isError = true, string sTrackingNumber = "", string sShipmentCondition = "", string sPackageType = "", string sShipmentTemplate = "")
        {
            // The log ID stays 0 only until the record counter below supplies the real value.
            int lCarrierLogID = 0;
            string sOrderLegacy = "ERROR";
            // Identifiers can carry more text after a space, as in the batch strings above; only
            // the first token is used as the order ID, so "123 4-5" is logged against order 123.
            string[] sBatchRange = sIdentifcationID.Split(' ');
            if (sBatchRange.Length > 1)
            {
                sIdentifcationID = sBatchRange[0];
            }
            // The order number is looked up for the log row and falls back to an empty string when
            // no order has that ID.
            string sOrderNumber = DataMethods.gsGetDBValue(oClientInfo, "OrderNumber", "tdSalesOrders", "OrderID=" + sIdentifcationID.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // An empty error code becomes "ERROR" for error entries and an empty string for
            // informational entries (isError false).
            if (isError == false)
            {
                sOrderLegacy = "";
            }
            if (sErrorCode.bIsNullOrEmpty())
            {
                sErrorCode = sOrderLegacy;

            }
            // The key comes from the shared record counter for tdShipmentCarrierLog, so it must be
            // fetched for each insert.
            lCarrierLogID = RecordID.glGetNextRecordID(oClientInfo, "tdShipmentCarrierLog");
            QueryParams oParams = new QueryParams();
            oParams.AddParamInt("CarrierLogID", lCarrierLogID);
            oParams.AddParamString("ShipmentCondition", sShipmentCondition);
            oParams.AddParamString("OrderID", sIdentifcationID);
            oParams.AddParamString("OrderNumber", sOrderNumber);
            // DateTime.Now already has local kind, so ToLocalTime returns the same value.
            oParams.AddParamDateTime("EntryDate", DateTime.Now.ToLocalTime());
            oParams.AddParamString("UserInitials", oClientInfo.oClientProperties.sCurrentUser);
            oParams.AddParamString("EntryText", sEntryText);
            oParams.AddParamString("ErrorCode", sErrorCode);
            oParams.AddParamString("TrackingNumber", sTrackingNumber);
            oParams.AddParamString("ShipmentCarrier", sCarrierName);
            oParams.AddParamString("PackageType", sPackageType);
            oParams.AddParamString("ShipmentTemplate", sShipmentTemplate);
            // All values go in as query parameters; any exception from the lookup, the counter or
            // this insert propagates to the caller.
            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdShipmentCarrierLog" +
                "(CarrierLogID,ShipmentCondition, OrderID, OrderNumber, EntryDate,UserInitials,EntryText,ErrorCode,TrackingNumber,ShipmentCarrier,PackageType,ShipmentTemplate)" +
                "VALUES" +
                "(@CarrierLogID,@ShipmentCondition,@OrderID,@OrderNumber,@EntryDate,@UserInitials,@EntryText,@ErrorCode,@TrackingNumber,@ShipmentCarrier,@PackageType,@ShipmentTemplate)", oParams);
            // The result is always true, so callers cannot use it to detect a failure.
            return true;
        }

        /// <summary>
        /// Purges webhook log rows older than 120 days before inserting one row for this webhook.
        /// It returns false only when the insert throws; an exception from the purge, or a null
        /// oShipcloudWebhook or oWebhookData while the parameters are read, still reaches the
        /// caller.
        /// </summary>
        public static bool bWriteShipcloudWebhookLog(ClientInfo oClientInfo, ShipcloudWebhookType oShipcloudWebhook)
        {
            //Einträge älter als 120 Tage löschen
            DataMethods2.glDBExecute(oClientInfo, "DELETE FROM tdShipmentCarrierShipcloudWebhookLog WHERE InsertDate < GetDate()-120");
            QueryParams oParams = new QueryParams();
            oParams.AddParamString("ShipcloudID", oShipcloudWebhook.sID);
            oParams.AddParamString("WebhookID", oShipcloudWebhook.sWebhookID);
            oParams.AddParamDateTime("WebhookOccurance", oShipcloudWebhook.dtOccuranceDate);
            oParams.AddParamString("WebhookEventType", oShipcloudWebhook.sWebhookEvent);
            oParams.AddParamString("ShipmentID", oShipcloudWebhook.oWebhookData.sShipmentID);
            oParams.AddParamString("ShipmentURL", oShipcloudWebhook.oWebhookData.sShipmentURL);
            oParams.AddParamString("ShipmentType", oShipcloudWebhook.oWebhookData.sType);
            oParams.AddParamDateTime("InsertDate", DateTime.Now.ToLocalTime());

            // Only the insert is guarded, so a rejected row is turned into a false result instead
            // of an exception.
            try
            {
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdShipmentCarrierShipcloudWebhookLog" +
                                                    "(ShipcloudID,WebhookID, WebhookOccurance, WebhookEventType, ShipmentID,ShipmentURL,ShipmentType,InsertDate)" +
                                                    "VALUES" +
                                                    "(@ShipcloudID,@WebhookID,@WebhookOccurance,@WebhookEventType,@ShipmentID,@ShipmentURL,@ShipmentType,@InsertDate)", oParams);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true when a valid token already exists or a new one was fetched and stored, and
        /// false when any step throws, such as a failed login. oDPDAuthentication calls it and
        /// ignores the result.
        /// </summary>
        public static bool bTokenAvailable(ClientInfo oClientInfo, string sShipmentCarrier)
        {
            try
            {
                // The existence check looks for any tdShipmentCarriers row that holds a non-empty
                // token whose valid date is later than now. Both sides of the comparison use
                // DateTime.ToString, so they share the current culture's date format.
                if (DataMethods.gbDBExists(oClientInfo, "ShipmentCarrierAuthToken", "tdShipmentCarriers", "ShipmentCarrierAuthToken not like '' and ShipmentCarrierAuthTokenValidDate >" + DateTime.Now.ToString().gs2Sql(), PublicEnums.wfEnumDataSources.wfDataSourceClient) == false)
                {
                    // User, password and language are read separately from the row of the given
                    // carrier and passed to DPDLogin.moGetToken.
                    string sDPDUser = DataMethods.gsGetDBValue(oClientInfo, "ShipmentCarrierUser", "tdShipmentCarriers", "ShipmentCarrier=" + sShipmentCarrier.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    string sDPDPassword = DataMethods.gsGetDBValue(oClientInfo, "ShipmentCarrierPassword", "tdShipmentCarriers", "ShipmentCarrier=" + sShipmentCarrier.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    string sLanguage = DataMethods.gsGetDBValue(oClientInfo, "ShipmentCarrierLanguage", "tdShipmentCarriers", "ShipmentCarrier=" + sShipmentCarrier.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    string sAuthToken = DPDLogin.moGetToken(oClientInfo, sDPDUser, sDPDPassword, sLanguage);
                    // Validity is set to 03:00 on the following day: Today plus one day plus three
                    // hours. Example: a token fetched at 14:00 is stored as valid until 03:00 the
                    // next morning, whatever time of day the fetch happened.
                    System.DateTime dtDate = System.DateTime.Today;
                    //mit drei Stunden Sicherheitsabstand damit der AuthToken nicht vorher fehlschlägt
                    dtDate = dtDate.AddDays(1);
                    System.DateTime dtValidDate = dtDate.AddHours(3);
                    // Token and validity are written back to the carrier's row, so later calls
                    // within the validity window skip the login.
                    DataMethods2.glDBExecute(oClientInfo, "Update tdShipmentCarriers SET ShipmentCarrierAuthToken =" + sAuthToken.gs2Sql() + " ,ShipmentCarrierAuthTokenValidDate = " + dtValidDate.ToString().gs2Sql() + " where ShipmentCarrier=" + sShipmentCarrier.gs2Sql());
                    return true;
                }
            }
            catch
            {
                // Any exception, including one from the login, ends up as false and leaves the
                // stored token unchanged.
                return false;
            }

            return true;
        }

        public static string gsGetAuthTokenFromDB(ClientInfo oClientinfo)
        {
            string sAuthToken = "";
            // Always reads the DPD row, whatever carrier the caller works with; with no such row
            // the result is an empty string.
            sAuthToken = DataMethods.gsGetDBValue(oClientinfo, "ShipmentCarrierAuthToken", "tdShipmentCarriers", "ShipmentCarrier='DPD'", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return sAuthToken;
        }

        public static string gsGetUserFromDB(ClientInfo oClientinfo)
        {
            string sDPDUser = "";
            // Same lookup pattern as the token: the user of the DPD row, or an empty string.
            sDPDUser = DataMethods.gsGetDBValue(oClientinfo, "ShipmentCarrierUser", "tdShipmentCarriers", "ShipmentCarrier='DPD'", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return sDPDUser;
        }

        public static string gsGetMessageLanguage(ClientInfo oClientinfo)
        {
            string sLang = "";
            // Message language of the DPD row, used as messageLanguage in the authentication
            // objects.
            sLang = DataMethods.gsGetDBValue(oClientinfo, "ShipmentCarrierLanguage", "tdShipmentCarriers", "ShipmentCarrier='DPD'", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            return sLang;
        }

        //Authentifikation für die DPD-Transaktionen
        public static object oDPDAuthentication(ClientInfo oClientInfo, string sService = "Shipment")
        {
            // Refreshes the token first so the reads below see a freshly stored value; because the
            // result is ignored, a failed login still leads to the old or empty token being sent.
            bTokenAvailable(oClientInfo, "DPD");
            string sAuthToken = gsGetAuthTokenFromDB(oClientInfo);
            string sUser = gsGetUserFromDB(oClientInfo);
            string sLang = gsGetMessageLanguage(oClientInfo);
            // The two service proxies use separate authentication types with the same fields, so
            // the method returns object and the caller must cast it to the type of the service it
            // calls. "Tracking" selects the parcel life cycle type; every other value, including
            // "Shipment", selects the shipment service type.
            switch (sService)
            {
                //Authentifizierung für Shipment
                case "Shipment":
                    DPDShipmentService.authentication oAuthentication = new DPDShipmentService.authentication()
                    {
                        authToken = sAuthToken,
                        delisId = sUser,
                        messageLanguage = sLang
                    };
                    return oAuthentication;
                //Authentifizierung für Tracking
                case "Tracking":
                    DPDParcelLifeCycleService.authentication oDPDParcelLifeCycleService = new DPDParcelLifeCycleService.authentication()
                    {
                        authToken = sAuthToken,
                        delisId = sUser,
                        messageLanguage = sLang
                    };
                    return oDPDParcelLifeCycleService;
                default:
                    DPDShipmentService.authentication oAuhentication = new DPDShipmentService.authentication()
                    {
                        authToken = sAuthToken,
                        delisId = sUser,
                        messageLanguage = sLang
                    };
                    return oAuhentication;
            }
        }

        // Festlegen des Ausgabedokument.
        internal static printOptions oGetDPDPrintOptions(ClientInfo oClientInfo, Recordset rsShipmentCarrier)
        {
            // Builds one PDF print option for the whole shipment; splitByParcel false keeps all
            // labels in a single output.
            printOptions oPrintOptions = new printOptions();
            oPrintOptions.splitByParcel = false;
            printOption[] aPrintOptions = new printOption[1];
            aPrintOptions[0] = new printOption();
            aPrintOptions[0].outputFormat = OutputFormatType.PDF;
            // The paper format text is parsed ignoring case. If it does not parse, TryParse leaves
            // the enum's zero value, and that value is still sent because paperFormatSpecified is
            // set to true.
            Enum.TryParse<printOptionPaperFormat>(rsShipmentCarrier.oItem("PrintFormat").sValue, true, out printOptionPaperFormat oPaperFormat);
            aPrintOptions[0].paperFormat = oPaperFormat;
            aPrintOptions[0].paperFormatSpecified = true;
            // Start position is parsed the same way, with the same zero-value fallback when
            // PrintStartPos holds no matching name.
            Enum.TryParse<startPosition>(rsShipmentCarrier.oItem("PrintStartPos").sValue, true, out startPosition oPosition);
            aPrintOptions[0].startPosition = oPosition;
            aPrintOptions[0].startPositionSpecified = true;
            oPrintOptions.printOption = aPrintOptions;
            return oPrintOptions;
        }

        // Festlegen der Benachrichtigung.
        internal static notification oGetDPDNotification(ClientInfo oClientInfo, Recordset rsShipmentCarrier, address oAddressRecipient)
        {
            // The configured notification type decides both the channel and the value. The
            // recipient-based types are mapped to the plain Email or PredictSMS channel and take
            // the address from the recipient. Example: RecipientPhone becomes channel PredictSMS
            // with oAddressRecipient.phone as value.
            int lPredictType = rsShipmentCarrier.oItem("PredictType").lValue;
            string sPredictValue = "";
            string sPredictLanguage = rsShipmentCarrier.oItem("PredictLanguage").sValue;
            switch (lPredictType)
            {
                case (int)NotificationType.PredictSMS:
                case (int)NotificationType.Email:
                    sPredictValue = rsShipmentCarrier.oItem("PredictValue").sValue;
                    break;
                // Only these two cases read oAddressRecipient, so a null recipient throws only
                // when one of them is configured.
                case (int)NotificationType.RecipientEmail:
                    lPredictType = (int)NotificationType.Email;
                    sPredictValue = oAddressRecipient.email;
                    break;
                case (int)NotificationType.RecipientPhone:
                    lPredictType = (int)NotificationType.PredictSMS;
                    sPredictValue = oAddressRecipient.phone;
                    break;
                // Unknown types keep their number as the channel and use the configured
                // PredictValue.
                default:
                    sPredictValue = rsShipmentCarrier.oItem("PredictValue").sValue;
                    break;
            };
            notification oNotification = new notification()
            {
                channel = lPredictType,
                value = sPredictValue,
                language = sPredictLanguage
            };
            return oNotification;
        }

        public static void gCreatePDFfromLink(ClientInfo oClientInfo, string sPDFName, string sPDFDesc, string sPDFLink, int lOrderID)
        {
            // Without a printer name the PDF is stored and linked but not printed.
            gCreatePDFfromLink(oClientInfo, sPDFName, sPDFDesc, sPDFLink, lOrderID, "");
        }

        public static void gCreatePDFfromLink(ClientInfo oClientInfo, string sPDFName, string sPDFDesc, string sPDFLink, int lOrderID, string sPrinterName)
        {

            // A null or empty link does nothing and writes no log entry.
            if (sPDFLink.bIsNotNullOrEmpty())
            {
                try
                {
                    //Lesen der PDF von der URL.
                    WebClient oWebClient = new WebClient();
                    // The download is synchronous and blocks until the whole file has arrived or
                    // the request fails.
                    Byte[] tBarcodeLabelData = oWebClient.DownloadData(sPDFLink);
                    gCreatePDF(oClientInfo, sPDFName, sPDFDesc, tBarcodeLabelData, lOrderID, sPrinterName);
                }
                catch (Exception)
                {
                    //Fehlermeldung wenn der Download nicht funktioniert. DPD-Server ist nicht Aufrufbar!
                    bWriteCarrierErrorLog(oClientInfo, lOrderID.gs2Sql(), Dictionary.gsTranslate(oClientInfo, "PDF konnte nicht heruntergeladen werden von:" + sPDFLink.gs2Sql()), "ERROR", "");
                }
            }
        }

        public static void gCreatePDF(ClientInfo oClientInfo, string sPDFName, string sPDFDesc, byte[] oPDF, int lOrderID)
        {
            // Without a printer name the document is only stored and linked.
            gCreatePDF(oClientInfo, sPDFName, sPDFDesc, oPDF, lOrderID, "");
        }

        public static void gCreatePDF(ClientInfo oClientInfo, string sPDFName, string sPDFDesc, byte[] oPDF, int lOrderID, string sPrinterName)
        {
            try
            {
                // Stores the bytes as a private document with MIME type application/pdf; the
                // returned ID is used for the approval, the link and the print job.
                int lDocumentID = DocumentTools.glBin2PrivateDocument(oClientInfo, sPDFName, oPDF, sPDFDesc, "application/pdf", 0, 0, true);
                // Sets an item approval on the new document with fixed arguments.
                ItemApprovals.gbSetItemApproval(oClientInfo, 6000, lDocumentID, Permissions.wfEnumPermissions.wfPermissionUpdateDelete, "AL001", -1);
                int lDocRefTypID = 0;
                // Looks up the reference type for SalesOrders and returns -1 when none exists,
                // which blocks the link below.
                lDocRefTypID = DataMethods.glGetDBValue(oClientInfo, "TypeID", "tsDocumentReferenceTypes", "EntityName='SalesOrders'", -1, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                //Verknüpfe Beleg mit PDF
                if (lOrderID > 0 && lDocumentID > 0 && lDocRefTypID > 0)
                {
                    dorrador.Sys.Document.DocDocumentsT.gbAddDocumentRef(oClientInfo, lDocumentID, lOrderID, lDocRefTypID);
                }
                //Automatischer Druck aller PDFs, die direkt nach dem empfang drucken wollen.
                if (sPrinterName.bIsNotNullOrEmpty())
                {
                    // Queues the stored document for printing on the named server printer.
                    ToolFunctions.gbCreateServerPrintDocument(oClientInfo, lDocumentID, "", sPrinterName);
                }
            }
            catch (Exception ex)
            {
                //Fehlermeldung wenn das Ablegen oder Drucken nicht funktioniert.
                bWriteCarrierErrorLog(oClientInfo, lOrderID.gs2Sql(), Dictionary.gsTranslate(oClientInfo, "PDF konnte nicht empfangen oder gedruckt werden. Bitte Einstellungen überprüfen.") + ex.Message, "ERROR", "");
            }
        }
        /// <summary>
        /// Checks that the order can be shipped and only then calls
        /// ShipmentCarrier.bCreateShipment. It returns user text in every case: the first failed
        /// check, the first entry in oClientInfo.oErrors, or the success message.
        /// </summary>
        public static string gsCreateShipment(ClientInfo oClientInfo, int lOrderID)
        {
            // The joins can return several rows for one order, for example one per package; the
            // checks below read each field from the recordset's current row.
            Recordset rsOrder = DataMethods.grsGetDBRecordset(oClientInfo, "OrderState,sc.ShipmentCarrier,ShipmentCondName, ISNULL(CarrierProductName,sc.ShipmentCarrierTemplate) as CarrierProductTemplateName, ShipmentCarrierUser, ShipmentCarrierPassword, ShipmentCarrierAuthToken", "tdsalesorders AS so left join tdShipmentConditions AS sc ON so.ShipmentCondition = sc.ShipmentCondName LEFT JOIN tdShipmentCarrierProducts AS scp ON scp.ShipmentCarrier = sc.ShipmentCarrier AND scp.ShipmentCondition = so.ShipmentCondition LEFT JOIN tdSalesOrderPackages AS sop ON sop.SalesOrderID = so.OrderID LEFT JOIN tdShipmentCarrierTemplates AS sct ON sct.ShipmentCarrierTemplate = sop.ShipmentTemplate LEFT JOIN tdShipmentCarriers AS sca on sca.ShipmentCarrier = sc.ShipmentCarrier ", "so.OrderID=" + lOrderID, "", "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            string sOrderState = rsOrder.oItem("OrderState").sValue;

            // Only the order states "1" and "3" pass; an unknown order ID also fails here because
            // its state reads as empty.
            if (!sOrderState.Equals("1") && !sOrderState.Equals("3"))
            {
                return Dictionary.gsTranslate(oClientInfo, "Der Beleg muss zuerst verarbeitet sein bevor diese Funktion ausgeführt werden kann!");
            }

            string sCarrier = rsOrder.oItem("ShipmentCarrier").sValue;

            if (sCarrier.bIsNullOrEmpty())
            {
                return Dictionary.gsTranslate(oClientInfo, "Der hinterlegten Beleg Versandart ist kein Versanddienstleister zugeordnet.");
            }

            string sShipmentCondition = rsOrder.oItem("ShipmentCondName").sValue;

            if (sShipmentCondition.bIsNullOrEmpty())
            {
                return Dictionary.gsTranslate(oClientInfo, "Für diese Funktion muss eine Versandart in den Belegdetails hinterlegt sein.");
            }

            string sTemplateName = rsOrder.oItem("CarrierProductTemplateName").sValue;

            // DPD is the only carrier allowed without a carrier product or template.
            if (sTemplateName.bIsNullOrEmpty() && sCarrier != "DPD")
            {
                return Dictionary.gsTranslate(oClientInfo, "Der Versandart " + sShipmentCondition + " ist kein Versandprodukt oder Template von " + sCarrier + " zugeordnet.");
            }

            // Either user and password together or a stored auth token count as usable
            // credentials.
            bool bAuthCredentialsExist = (rsOrder.oItem("ShipmentCarrierUser").sValue.bIsNotNullOrEmpty() && rsOrder.oItem("ShipmentCarrierPassword").sValue.bIsNotNullOrEmpty()) || rsOrder.oItem("ShipmentCarrierAuthToken").sValue.bIsNotNullOrEmpty();

            if (!bAuthCredentialsExist)
            {
                return Dictionary.gsTranslate(oClientInfo, "Für diese Funktion müssen Zugangsdaten des Versanddienstleisters hinterlegt sein.");
            }

            // The boolean result of bCreateShipment is not used; success or failure is read from
            // oClientInfo.oErrors instead.
            ShipmentCarrier.bCreateShipment(oClientInfo, sCarrier, lOrderID.gs2Sql(), false);

            if (oClientInfo.oErrors.lCount() > 0)
            {
                // Only the text of the first error is returned; further entries stay in the
                // collection.
                return oClientInfo.oErrors.oItem(0).sText;
            }

            return Dictionary.gsTranslate(oClientInfo, "Die Paketscheine wurden erstellt und den Beleg Dokumenten angehängt. Details finden Sie im Versandprotokoll.");
        }
        /// <summary>
        /// Marks the existing package-cost positions as deleted. It then sums value and weight of
        /// each package's contents and calls gbAddShipmentPos once per package, and recalculates
        /// and saves the order when at least one call succeeded. The result starts with "OK;" on
        /// success; error texts come back without that prefix.
        /// </summary>
        public static string gsCalcCosts(ClientInfo oClientInfo, int lOrderID)
        {

            //Zuerst vorhandene Versandpositionen als gelöscht markieren
            SalesOrder oOrder = new SalesOrder();

            //zuerst nur den Beleg-Header lesen
            if (!oOrder.gbLoad(oClientInfo, lOrderID, false))
            {
                // The order ID replaces the placeholder $1 in the translated message.
                return StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen des Belegs $1"), "$1", Convert.ToString(lOrderID), true);
            }

            //alle Versandpositionen auf 'gelöscht' setzen
            foreach (SalesOrderPos oPos in oOrder.Positions)
            {
                // The flag must equal the package-cost flag exactly, so positions that carry
                // further flag bits are left untouched.
                if (oPos.oMember.get_lProp("PositionFlags", 0) == (int)wfEnumSalesPosFlags.wfSPFPackageCosts)
                {
                    // Positions marked -1 are skipped by gbAddShipmentPos when it looks for a
                    // position to reuse, so every run builds fresh cost positions.
                    oPos.oMember.set_Prop("PosDeleted", -1);
                }
            }
            //Wert und Gewicht der Pakete berechnen
            //dazu alle Versandpositionen der Pakete durchlaufen

            string sFields = "sopa.TotalWeight,sopp.WeightS, sc.ShipmentCondProductID, sc.CalculationBase, pt.PackageTypeDesc, sopp.Quantity,  sc.ShipmentCondCalcPackageDescTemplate, sopa.PackageID, sopp.SalesOrderPosID, pt.PackageWeight";
            // The LEFT JOIN keeps a package without contents as one row with empty position
            // fields; the inner joins drop packages whose shipment condition or package type has
            // no matching row.
            string sTables = "tdSalesOrderPackages sopa LEFT JOIN tdSalesOrderPackagePos sopp ON sopa.PackageID = sopp.PackageID INNER JOIN tdShipmentConditions sc on sopa.ShipmentCondition = sc.ShipmentCondName INNER JOIN tdPackagesTypes pt ON sopa.PackageType = pt.PackageTypeID";
            // Only packages whose shipment condition has ShipmentCondCalcPackageCosts set to -1
            // are included.
            string sClause = "sopa.SalesOrderID = " + lOrderID.ToString() + " AND sc.ShipmentCondCalcPackageCosts = -1";
            string sOrderBy = "sopa.PackageID";
            //Falls mindestens 1 neue Position angelegt wird, Angelegt merken
            bool bAngelegt = false;
            Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, "", "");
            int lPackageIDAlt = 0;
            bool bUseValue = false;
            decimal cSumGross = 0;
            decimal cSumNet = 0;
            decimal cWeightTotal = 0;
            //merken ob wenigstens ein Paket mit Versandartikel gelesen wurde
            bool bSumOpen = false;
            //Schalter für das anlegen der Position
            int lShipmentCondProductIDAlt = 0;

            // A package ends when the PackageID differs from the previous counted row; its sums
            // are then written and reset before the new row is added.
            while (!oRs.EOF)
            {
                int lShipmentCondProductID = oRs.oItem("ShipmentCondProductID").lValue;
                int lPackageID = oRs.oItem("PackageID").lValue;
                // Rows whose shipment condition names no cost product add nothing and do not end
                // the current package.
                if (lShipmentCondProductID == 0)
                {
                    //Artikel nicht angegeben -> nächste Versandbasis lesen
                    oRs.MoveNext();
                    continue;
                }
                // Records that at least one row was counted, so the last package is written after
                // the loop.
                bSumOpen = true;
                if (lPackageID != lPackageIDAlt)
                {

                    //vorheriges Paket abschließen
                    if (lPackageIDAlt > 0)
                    {
                        //Position schreiben (alten Wert)
                        if (gbAddShipmentPos(oClientInfo, oOrder, lShipmentCondProductIDAlt, cSumGross, cSumNet, bUseValue, cWeightTotal, lPackageIDAlt, oOrder.oMember.get_sProp("CurrUnit", "")))
                        {
                            bAngelegt = true;
                        }
                    }
                    //Wert und Gewicht auf 0 setzen für das nächste Paket
                    cSumGross = 0;
                    cSumNet = 0;
                    cWeightTotal = 0;
                }
                // These values belong to the current row and are used when this package is
                // written.
                lShipmentCondProductIDAlt = lShipmentCondProductID;
                lPackageIDAlt = lPackageID;

                int lCalcBase = oRs.oItem("CalculationBase").lValue;
                // bUseValue is never reset, so once any row has CalculationBase 1 every later
                // package passes true as the bUseWeight argument.
                if (lCalcBase == 1)
                {
                    //wenn net muss später der Netto-Wert der Positionen genommen werden
                    bUseValue = true;
                }
                //alle Versandpositionen, die zur Packung gehören kumulieren: cGross, cNet, cWeight
                //bei Nettoberechnung der Positonen entstehende Umrechnungsabweichungen anstatt Brutto werden erstmal in Kauf genommen


                decimal cPrice = 0;
                int lTaxKey = 0;


                // Die Preise und der Steuerschlüssel von der Versandposition werden nicht genutzt wegen Problematik bei Preis 0€ und falschem Netto-Preis(wegen vorausberechnet)
                // Es wird an dieser Stelle aus der Belegposition der korrekte NEt-Preis genommen.
                Recordset oRsPos = DataMethods.grsGetDBRecordset(oClientInfo, "Price,TaxKey", "tdSalesOrderPos", "OrderPosID=" + oRs.oItem("SalesOrderPosID").lValue, "", "");
                if (!oRsPos.EOF)
                {
                    cPrice = oRsPos.oItem("Price").cValue;
                    lTaxKey = oRsPos.oItem("TaxKey").lValue;
                }


                // das Gewicht der Versandverpackung nur beim ersten Eintrag des Pakets übernehmen
                if (cWeightTotal == decimal.Zero)
                {
                    // Example with a package weight of 0.5 and two rows of WeightS 2 and 3: the
                    // first row gives 0.5 + 2 = 2.5, the second 2.5 + 3 = 5.5.
                    cWeightTotal = oRs.oItem("PackageWeight").cValue;
                };

                cWeightTotal = cWeightTotal + oRs.oItem("WeightS").cValue;
                // Net adds price times packed quantity; gross adds the same amount plus tax at the
                // rate of the position's tax key.
                cSumNet += cPrice * oRs.oItem("Quantity").cValue;
                decimal cTaxRate = DataMethods.gcGetDBValue(oClientInfo, "TaxRate", "tdTaxKeys", "TaxKey=" + lTaxKey, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (cTaxRate == decimal.Zero)
                {
                    cSumGross += cPrice * oRs.oItem("Quantity").cValue;
                }
                else
                {
                    // Example: price 10, quantity 3, rate 19 gives net 30 and gross 30 + 5.7 =
                    // 35.7; with a rate of 0 gross equals net.
                    cSumGross += cPrice * oRs.oItem("Quantity").cValue + (cPrice * oRs.oItem("Quantity").cValue * cTaxRate / 100);
                }
                oRs.MoveNext();
            }

            //letzte Position schreiben (falls vorhanden)
            if (bSumOpen)
            {
                //Position schreiben.
                if (gbAddShipmentPos(oClientInfo, oOrder, lShipmentCondProductIDAlt, cSumGross, cSumNet, bUseValue, cWeightTotal, lPackageIDAlt, oOrder.oMember.get_sProp("CurrUnit", "")))
                {
                    bAngelegt = true;
                }
            }

            if (bAngelegt)
            {
                // The order is recalculated before saving so the new cost positions enter the
                // totals.
                SalesOrderMethods.gbRecalcOrder(oClientInfo, oOrder);
                // Speichern
                if (SalesOrderMethodsT.glSaveSalesOrder(oClientInfo, oOrder, true) == 0)
                {
                    // A save result of 0 counts as failure, and the order's Message property is
                    // appended to the text.
                    string sMessage = "";
                    sMessage = Dictionary.gsTranslate(oClientInfo, "Fehler beim Speichern der Versandposition.");
                    sMessage += oOrder.oMember.get_sProp("Message", "");
                    return sMessage;
                }
                return "OK;" + Dictionary.gsTranslate(oClientInfo, "Versandkostenartikel angelegt");
            }
            else
            {
                // This text is returned without saving, yet starts with "OK;" like a success; the
                // positions marked deleted above stay only in the unsaved order object.
                return "OK;" + Dictionary.gsTranslate(oClientInfo, "Keinen Versandartikel gefunden oder die Paketkosten Berechnung der Versandart ist nicht aktiviert");
            }
        }
        /// <summary>
        /// Checks whether the cost product of each package with cost calculation enabled exists
        /// among the order positions. It returns "OK;" when every check passes, or the request to
        /// calculate costs at the first package whose product is missing.
        /// </summary>
        public static string gsCheckCalcCosts(ClientInfo oClientInfo, int lOrderID)
        {

            //Lesen des Auftrages
            SalesOrder oOrder = new SalesOrder();

            //zuerst nur den Beleg-Header lesen
            if (!oOrder.gbLoad(oClientInfo, lOrderID, false))
            {
                return StringFunctions.Replace(Dictionary.gsTranslate(oClientInfo, "Fehler beim Lesen des Belegs $1"), "$1", Convert.ToString(lOrderID), true);
            }


            //alle Versandpositionen der Pakete durchlaufen und prüfen, ob der Versandartikel im Beleg vorhanden ist


            string sFields = "sopp.WeightS,sopp.Weight, sc.ShipmentCondProductID, sc.CalculationBase, pt.PackageTypeDesc, sopp.Quantity, sop.Price, sc.ShipmentCondCalcPackageDescTemplate,sop.TaxKey, sopa.PackageID";
            // The same package query as in gsCalcCosts, here also joined to the order positions.
            string sTables = "tdSalesOrderPackages sopa LEFT JOIN tdSalesOrderPackagePos sopp ON sopa.PackageID = sopp.PackageID INNER JOIN tdShipmentConditions sc on sopa.ShipmentCondition = sc.ShipmentCondName INNER JOIN tdPackagesTypes pt ON sopa.PackageType = pt.PackageTypeID LEFT JOIN tdSalesOrderPos sop ON sopp.SalesOrderPosID = sop.OrderPosID";
            string sClause = "sopa.SalesOrderID = " + lOrderID.ToString() + " AND sc.ShipmentCondCalcPackageCosts = -1";

            Recordset oRs = DataMethods.grsGetDBRecordset(oClientInfo, sFields, sTables, sClause, "", "");

            int lPackageIDAlt = 0;

            //Schalter für das anlegen der Position
            bool bPosFound = false;
            int lShipmentCondProductIDAlt = 0;
            bool bShipmentPosFound = false;
            while (!oRs.EOF)
            {
                // Set for every row, including rows skipped below for having no product.
                bPosFound = true;
                int lShipmentCondProductID = oRs.oItem("ShipmentCondProductID").lValue;
                int lPackageID = oRs.oItem("PackageID").lValue;
                if (lShipmentCondProductID == 0)
                {
                    //Artikel nicht angegeben -> nächste Versandbasis lesen
                    oRs.MoveNext();
                    continue;
                }

                // When a new package starts, the product of the previous package is looked up
                // among the loaded positions.
                if (lPackageID != lPackageIDAlt)
                {
                    bShipmentPosFound = false;
                    //vorheriges Paket prüfen
                    if (lPackageIDAlt > 0)
                    {
                        foreach (SalesOrderPos oPos in oOrder.Positions)
                        {
                            // Any position with that product ID counts as found, whatever its
                            // price or flags.
                            if (oPos.oMember.get_lProp("ProductID", 0) == lShipmentCondProductIDAlt)
                            {
                                bShipmentPosFound = true;
                                break;
                            }
                        }
                        if (bShipmentPosFound == false)
                        {
                            return Dictionary.gsTranslate(oClientInfo, "Bitte Versandkosten berechnen");
                        }
                    }
                }
                // The product of this row is the one checked when the package ends.
                lShipmentCondProductIDAlt = lShipmentCondProductID;
                lPackageIDAlt = lPackageID;
                oRs.MoveNext();

                continue;

            }

            //letzte Position prüfen
            if (bPosFound == true)
            {
                // The last package is checked after the loop because no later row triggers its
                // check.
                bShipmentPosFound = false;
                foreach (SalesOrderPos oPos in oOrder.Positions)
                {
                    if (oPos.oMember.get_lProp("ProductID", 0) == lShipmentCondProductIDAlt)
                    {
                        bShipmentPosFound = true;
                        break;
                    }
                }
                if (bShipmentPosFound == false)
                {
                    return Dictionary.gsTranslate(oClientInfo, "Bitte Versandkosten berechnen");
                }
            }
            return "OK;";
        }
        //fügt/aktualisiert die Position für die Versandkosten im Auftrag
        private static bool gbAddShipmentPos(ClientInfo oClientInfo, SalesOrder oOrder, int lProductID, decimal
        cSumGross, decimal cSumNet, bool bUseWeight, decimal cWeightTotal, int lPackageID, string sCurrUnit)
        {
            //Zusatzinformationen Land, Plz, Anzahl Packeinheiten gesucht
            string sCountry = oOrder.oMember.get_sProp("SACountry", "");
            // Uses the delivery address country and postal code and falls back to the main address
            // when they are empty.
            if (sCountry.bIsNullOrEmpty()) sCountry = oOrder.oMember.get_sProp("Country", "");
            // Stays 0 and is passed as the number value to the cost calculation.
            int lNumber = 0;
            string sPostalCode = oOrder.oMember.get_sProp("SAPostalCode", "");
            if (sPostalCode.bIsNullOrEmpty()) sPostalCode = oOrder.oMember.get_sProp("PostalCode", "");

            bool bVat = false;
            decimal cShipAmountOut = 0;
            decimal cAmount = 0;
            decimal cProvision = 0;
            string sShipAmountOut = "";
            SalesOrderPos oPos = null;

            //falls Position (ShipmentCondProductID) schon im Auftrag vorhanden -> verwenden
            foreach (SalesOrderPos oPosTry in oOrder.Positions)
            {
                // Positions marked deleted are skipped, so a position can be reused only if the
                // current run created it or it still holds the product.
                if (oPosTry.oMember.get_lProp("PosDeleted", 0) == -1)
                {
                    continue;
                }
                int lProductIDTry = oPosTry.oMember.get_lProp("ProductID", 0);
                // Takes the first remaining position with the same product, so two packages with
                // the same cost product share one position.
                if (lProductIDTry == lProductID)
                {
                    oPos = oPosTry;
                    break;
                }
            }
            if (oPos == null)
            {
                // No match: a new product position is created with the product's default values
                // and appended to the order.
                oPos = new SalesOrderPos();
                oPos.gbNew(oClientInfo, wfEnumSalesPosTypes.wfSalesPosProduct);
                //Standardwerte für den Artikel setzen
                dorrador.TalsaLor.Sales.Orders.SalesOrderPosMethods.gbSetProduct(oClientInfo, oOrder, oPos, lProductID, false);
                oOrder.Positions.bAdd(oPos, -1);
            }

            // neuer Positionstext
            string sPackageDescTemplate = "";
            string sPackageDescValue = "";
            string sTrackingNr = "";
            string sShipmentCondText = "";

            // Falls es eine ShipmentConditionTemplate gibt, nehme diese
            string sTables = "tdSalesOrderPackages sopa INNER JOIN tdShipmentConditions sc on sopa.ShipmentCondition = sc.ShipmentCondName INNER JOIN tdPackagesTypes pt ON sopa.PackageType = pt.PackageTypeID";
            // Reads the package's description template, type description, tracking number and
            // shipment condition; with no row found these stay at their defaults.
            Recordset oRsPackage = DataMethods.grsGetDBRecordset(oClientInfo, "sc.ShipmentCondCalcPackageDescTemplate, pt.PackageTypeDesc, sopa.TrackingID,sc.ShipmentCondName", sTables, "sopa.PackageID=" + lPackageID, "", "");

            if (!oRsPackage.EOF)
            {
                // PosText Info
                sPackageDescTemplate = oRsPackage.oItem("ShipmentCondCalcPackageDescTemplate").sValue;
                sPackageDescValue = oRsPackage.oItem("PackageTypeDesc").sValue;
                sTrackingNr = oRsPackage.oItem("TrackingID").sValue;
            }

            string sPosText = oPos.oMember.get_sProp("PosText", "");

            //Versandart der Packung verwenden, sonst die des Belegs
            string sShipmentCond = oRsPackage.oItem("ShipmentCondName").sValue;
            if (sShipmentCond.bIsNotNullOrEmpty())
            {
                sShipmentCondText = sShipmentCond;
            }
            else
            {
                sShipmentCondText = oOrder.oMember.get_sProp("ShipmentCondition", "");
            }

            // Fills cAmount, cProvision and the other ref values from the shipment condition,
            // address, sums and weight, using the position's tax key and the order's PriceType.
            SalesOrderTools.gbGetShipmentCostsGlobal(oClientInfo, (int)wfEnumShippingMethod.wfSMInPack
                        , sShipmentCondText, sCountry, sPostalCode, lNumber,
                        cSumGross, cSumNet, bUseWeight, cWeightTotal, oPos.oMember.get_lProp("TaxKey", 0),
                        oOrder.oMember.get_bProp("PriceType", false), "", ref cAmount, ref cProvision, ref sShipAmountOut, ref cShipAmountOut, ref bVat);


            //Gibt es Versandkosten?
            if (cAmount == decimal.Zero && cProvision == decimal.Zero)
            {
                // With zero cost the position is left unchanged unless the general property
                // Sales_AddNullShipmentPos is set; returning true still makes gsCalcCosts
                // recalculate and save the order.
                if (!GeneralProperties.gbGetGeneralProperty(oClientInfo, "Sales_AddNullShipmentPos", false, 0, 0))
                {
                    //keine Versandkosten: keinen Artikel anlegen
                    return true;
                }
            }

            //Positionstext aus der Vorlage der Versandart ergänzen
            if (!string.IsNullOrEmpty(sPackageDescTemplate))
            {
                // Placeholders: $1 package type description, $2 weight with two decimals plus "
                // kg", $3 currency unit and amount, $4 tracking number. N2 formats with the
                // current culture, so 4.5 may appear as "4,50". $3 shows only this package's
                // amount because the sum below comes later.
                sPackageDescTemplate = sPackageDescTemplate.Replace("$1", sPackageDescValue);
                sPackageDescTemplate = sPackageDescTemplate.Replace("$2", cWeightTotal.ToString("N2") + " kg");
                sPackageDescTemplate = sPackageDescTemplate.Replace("$3", sCurrUnit + " " + cAmount.ToString("N2"));
                sPackageDescTemplate = sPackageDescTemplate.Replace("$4", sTrackingNr);
                if (!string.IsNullOrEmpty(sPosText))
                {
                    // Each package's text is appended on its own line, so a shared position lists
                    // every package.
                    sPosText += "<br>";
                }
                sPosText += sPackageDescTemplate;
            }

            int lMainPosID = 0;
            //Werte zu einer bereits vorhandenen Position addieren
            cProvision += oPos.oMember.get_cProp("ValuationPrice", decimal.Zero);
            cAmount += oPos.oMember.get_cProp("Price", decimal.Zero);
            oPos.oMember.set_Prop("ValuationPrice", cProvision);
            oPos.oMember.set_Prop("Price", cAmount);
            oPos.oMember.set_Prop("PositionFlags", wfEnumSalesPosFlags.wfSPFPackageCosts);
            // The position number is assigned again on every call, including for a reused
            // position.
            oPos.oMember.set_Prop("PosNumber", oOrder.gsGetNextPositionNumber(oClientInfo));
            oPos.oMember.set_Prop("PriceManual", -1);
            // The main position is reset to 0 first and only replaced below for follow-up orders.
            oPos.oMember.set_Prop("MainPosID", lMainPosID);
            oPos.oMember.set_Prop("PosText", sPosText);

            // bei Folgebelegen die Versandposition des Vorgängerbelegs als Hauptposition übernehmen
            if (oOrder.oMember.get_lProp("ReferenceOrderID", 0) != 0)
            {
                // Looks in the referenced order for a position with the same product whose flag
                // bit with value 8 is set, and uses its MainPosID when it is not 0.
                string sClause = "OrderID=@OrderID AND ProductID=@ProductID AND (PositionFlags & 8)=8";
                QueryParams oParams = new QueryParams();
                oParams.AddParam("OrderID", oOrder.oMember.get_lProp("ReferenceOrderID", 0));
                oParams.AddParam("ProductID", lProductID);
                lMainPosID = DataMethods.glGetDBValuePQ(oClientInfo, "MainPosID", "tdSalesOrderPos", sClause, oParams, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                if (lMainPosID != 0) oPos.oMember.set_Prop("MainPosID", lMainPosID);
            }
            return true;
        }

        public static string gsGetShipcloudQuote(ClientInfo oClientInfo, string sItemID)
        {
            try
            {
                string payload;
                // sItemID must hold the shipment UUID and the package ID separated by a space;
                // tokens after the second are ignored.
                string[] sItemIDSplit = sItemID.Split(' ');
                int packageID;

                if (sItemIDSplit.Length == 1)
                {
                    // A single token throws here, and the catch below returns the exception
                    // message as the result.
                    throw new IndexOutOfRangeException();
                }

                string sShipmentUUID = sItemIDSplit[0];
                packageID = DataTypeFunctions.glCInt(sItemIDSplit[1]);

                // The request body is built from the shipment UUID and the package.
                payload = ShipcloudShipments.msGetShipcloudQuoteContent(oClientInfo, sShipmentUUID, packageID);

                //Request senden
                var result = ShipcloudService.sGetShipcloudResponse(oClientInfo, "", "https://api.shipcloud.io//v1/shipment_quotes", "POST", payload);
                ShipcloudShipmentQuotesResponse responseContent = new ShipcloudShipmentQuotesResponse();
                //deserializen
                responseContent = JsonConvert.DeserializeObject<ShipcloudShipmentQuotesResponse>(result);

                //Price in der Packung speichern
                DataMethods2.glDBUpdate(oClientInfo, "tdSalesOrderPackages", "PackagePrice=" + DataTypeFunctions.gcCCur(responseContent.cPrice.gsFormatNumber(2)).gs2Sql(), "PackageID=" + packageID);

                return  "OK;";
            }
            catch (Exception ex)
            {
                // Any failure returns the exception text, so callers tell success from failure by
                // the "OK;" prefix.
                return  ex.Message;
            }
        }

        public static string gsGetReferenceText(ClientInfo oClientInfo ,string sShipmentReference, string sShipmentCarrier, int lOrderID)
        {
            string sOrderNumber = "";
            string sCustomerNumber = "";
            string sReferenceText = "";

            // Reads the order through the cached recordset call.
            Recordset rsReference = DataMethods.grsGetDBRecordsetCache(oClientInfo, "ShipmentCondition,OrderNumber,CustomerNumber,ReferenceText", "tdSalesOrders", "OrderID=" + lOrderID, "", "");
            sOrderNumber = rsReference.oItem("OrderNumber").sValue;
            sCustomerNumber = rsReference.oItem("CustomerNumber").sValue;
            sReferenceText = rsReference.oItem("ReferenceText").sValue;
            // An empty reference template falls back to the order's own ReferenceText.
            if (sShipmentReference.bIsNullOrEmpty())
            {
                sShipmentReference = sReferenceText;
            }
            // Placeholders are replaced only when a '$' occurs, and the text is cut to 35
            // characters after each replacement. Example: "$OrderNumber$/$CustomerNumber$" becomes
            // "A1001/K55". A text without '$' is returned at full length.
            if (sShipmentReference.Contains("$"))
            {
                sShipmentReference = sShipmentReference.Replace("$OrderNumber$", sOrderNumber).gsLeft(35);
                sShipmentReference = sShipmentReference.Replace("$CustomerNumber$", sCustomerNumber).gsLeft(35);
                sShipmentReference = sShipmentReference.Replace("$ReferenceText$", sReferenceText).gsLeft(35);
            }
            return sShipmentReference;
        }

        public static int glAddPackage(ClientInfo oClientInfo, int lOrderID, int lPackageTypeID)
        {
            QueryParams oParams = new QueryParams();
            // The ID is taken from the record counter before any check, so a package rejected by
            // the event below still uses up an ID.
            int lPackageID = RecordID.glGetNextRecordID(oClientInfo, "tdSalesOrderPackages");

            string sShipmentCondition = DataMethods.gsGetDBValue(oClientInfo, "ShipmentCondition", "tdSalesOrders", "OrderID=" + lOrderID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The carrier comes from the order's shipment condition, not from the package type.
            string sShipmentCarrier = DataMethods.gsGetDBValue(oClientInfo, "ShipmentCarrier", "tdShipmentConditions", "ShipmentCondName=" + sShipmentCondition.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);
            // The empty weight of the package type becomes the starting TotalWeight.
            decimal lWeightPackage = DataMethods.gcGetDBValue(oClientInfo, "PackageWeight", "tdPackagesTypes", "PackageTypeID=" + lPackageTypeID.gs2Sql(), 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            // The carrier template of the order's shipment condition; its ShipmentService is
            // stored as the package's shipment product.
            string sPackageTemplate = DataMethods.gsGetDBValue(oClientInfo, "ShipmentCarrierTemplate", "tdSalesOrders AS so INNER JOIN tdShipmentConditions AS sc ON so.ShipmentCondition=sc.ShipmentCondName", "OrderID=" + lOrderID, "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            bool bGenerateSSCC = DataMethods.gbGetDBValue(oClientInfo, "GenerateSSCC", "tdShipmentConditions", "ShipmentCondName=" + sShipmentCondition.gs2Sql(), false, PublicEnums.wfEnumDataSources.wfDataSourceClient);

            string sSSCC = "";

            // An SSCC is generated only when the shipment condition asks for it, and
            // msGenerateSSCC may still return an empty string.
            if (bGenerateSSCC)
            {
                sSSCC = msGenerateSSCC(oClientInfo);
            }

            string sShipmentProduct = DataMethods.gsGetDBValue(oClientInfo, "ShipmentService", "tdShipmentCarrierTemplates", "ShipmentCarrierTemplate =" + sPackageTemplate.gs2Sql(), "", PublicEnums.wfEnumDataSources.wfDataSourceClient);

            oParams.AddParamInt("PackageID", lPackageID);
            oParams.AddParamInt("SalesOrderID", lOrderID);
            oParams.AddParamString("ShipmentCarrier", sShipmentCarrier);
            oParams.AddParamString("PackageType", lPackageTypeID.ToString());
            oParams.AddParamString("UserName", oClientInfo.oClientProperties.sCurrentUser);
            oParams.AddParamCurr("TotalWeight", lWeightPackage);
            oParams.AddParamString("ShipmentCondition", sShipmentCondition);
            oParams.AddParamString("ShipmentTemplate", sPackageTemplate);
            oParams.AddParamString("ShipmentProduct", sShipmentProduct);
            oParams.AddParamString("SSCC", sSSCC);

            DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdSalesOrderPackages" +
                    "(PackageID,SalesOrderID,ShipmentCarrier,PackageType,UserName,TotalWeight,ShipmentCondition,ShipmentTemplate,ShipmentProduct, SSCC)" +
                    " VALUES" +
                    "(@PackageID,@SalesOrderID,@ShipmentCarrier,@PackageType,@UserName,@TotalWeight,@ShipmentCondition,@ShipmentTemplate,@ShipmentProduct,@SSCC)", oParams);
            DynamicObject dArgs = new DynamicObject();
            dArgs.set_Prop("PackageID", lPackageID);
            string sErrorText = "";
            // An after-event handler can reject the package; the row is then deleted, the error
            // list is replaced by the translated handler text and 0 is returned.
            if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "ShipmentCarrierTools", "AddPackage", "", dArgs, ref sErrorText))
            {
                DataMethods2.glDBDelete(oClientInfo, "tdSalesOrderPackages", "PackageID=" + lPackageID);
                oClientInfo.oErrors.bClear();
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, sErrorText));
                return 0;
            }
            return lPackageID;
        }

        public static List<int> glstAddPackagePosition(ClientInfo oClientInfo, int lPackageID, int lOrderID, int lOrderPosID)
        {
            // Quantity 0 means as much as is still unpacked, and variant 0 means no variant is
            // fixed in advance.
            return glstAddPackagePosition(oClientInfo, lPackageID, lOrderID, lOrderPosID, 0);
        }

        public static List<int> glstAddPackagePosition(ClientInfo oClientInfo, int lPackageID, int lOrderID, int lOrderPosID, decimal cQuantity)
        {
            return glstAddPackagePosition(oClientInfo, lPackageID, lOrderID, lOrderPosID, cQuantity, 0);
        }

        public static List<int> glstAddPackagePosition(ClientInfo oClientInfo, int lPackageID, int lOrderID, int lOrderPosID, decimal cQuantity, int lVariantID)
        {
            var lstPositions = new List<int>();
            // Package 0 is refused with an error, and an empty list is returned.
            if (lPackageID.Equals(0))
            {
                oClientInfo.oErrors.bClear();
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Verpackung nicht ausgewählt"));
                return lstPositions;
            }
            decimal cQuantityTotal;
            int lPackagePosID = 0;
            string sClause;

            // Order position -1 means every order position that still has unpacked quantity.
            if (lOrderPosID.Equals(-1))
            {
                //alle noch nicht verpackten Positionen des Belegs erfassen

                //Artikelpositionen des Belegs durchlaufen
                SalesOrder oOrder = new SalesOrder();
                if (!oOrder.gbLoad(oClientInfo, lOrderID, false))
                {
                    oClientInfo.oErrors.bClear();
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Fehler beim Laden des Belegs"));
                    return lstPositions;
                }
                foreach (SalesOrderPos oPos in oOrder.Positions)
                {
                    int lOrderPosIDRunning = oPos.oMember.get_lProp("OrderPosID", 0);
                    //verpackte Menge abziehen
                    cQuantityTotal = oPos.oMember.get_cProp("Quantity", decimal.Zero) - DataMethods.gcGetDBValue(oClientInfo, "SUM(Quantity) AS Quantity",
                    "tdSalesOrderPackagePos", "SalesOrderPosID=" + lOrderPosIDRunning,
                    decimal.Zero, PublicEnums.wfEnumDataSources.wfDataSourceClient);
                    if (cQuantityTotal > decimal.Zero)
                    {
                        // Each position goes through the single-position path with the same
                        // quantity and variant 0. The first position that adds nothing stops the
                        // loop and returns only the IDs collected up to then.
                        List<int> lstadded = glstAddPackagePosition(oClientInfo, lPackageID, lOrderID, lOrderPosIDRunning, cQuantity);
                        if (lstadded.Count == 0)
                        {
                            return lstPositions;
                        }
                        lstPositions.AddRange(lstadded);
                    }
                }
                return lstPositions;
            }
            else
            {
                sClause = "sop.OrderPosID=" + lOrderPosID.ToString();
                if (lVariantID > 0) sClause = sClause.gsClauseAnd("pv.VariantID=" + lVariantID.ToString());
                // The quantity clause uses the variant quantity when the variant has a weight or
                // quantity, otherwise the position quantity, each minus the quantity already
                // packed; only rows with a positive remainder are kept.
                sClause = sClause.gsClauseAnd("IIF(sopv.variantWeight > 0 or sopv.Quantity>0, sopv.Quantity-(ISNULL(sopp.Quantity,0)),sop.Quantity-(ISNULL(sopp.Quantity,0))) > 0");
                var oRs = DataMethods.grsGetDBRecordset(oClientInfo, "sop.orderposid,sop.ProductID, ISNULL(pv.VariantID,0) as VariantID,sop.HasVariants,ISNULL(pv.VariantDesc,'') as VariantDesc, IIF(sopv.variantWeight > 0 or sopv.Quantity>0,sopv.Quantity-(ISNULL(sopp.Quantity,0)),sop.Quantity-(ISNULL(sopp.Quantity,0))) as Quantity,sop.Unit, IIF(sopv.variantWeight > 0,sopv.VariantWeight,sop.[Weight] * UnitConversion) as [Weight], IIF(sopv.variantWeight > 0,sopv.Quantity*sopv.VariantWeight,sop.WeightS) as WeightS,WeightUnit", "tdSalesOrderPos as sop LEFT JOIN tdSalesOrderPosVariants as sopv ON sop.OrderPosID = sopv.OrderPosID " +
                    "LEFT JOIN tdProductVariants as pv ON pv.VariantID = sopv.VariantID AND pv.ProductID = sop.ProductID " +
                    "LEFT JOIN tdSalesOrderPackagePos as sopp ON sopp.SalesOrderPosID = sop.OrderPosID and sopp.VariantID = pv.VariantID", sClause, "", "");
                oRs.MoveFirst();

                //alles was noch fehlt...
                while (!oRs.EOF)
                {
                    // A row's variant replaces lVariantID, so the call below targets that variant.
                    if (oRs.oItem("VariantID").lValue > 0)
                    {
                        lVariantID = oRs.oItem("VariantID").lValue;
                    }

                    // A failed call reports through oClientInfo.oErrors and returns 0; the loop
                    // continues and adds only positive IDs.
                    lPackagePosID = glAddPackagePosition(oClientInfo, lPackageID, lOrderID, lOrderPosID, cQuantity, lVariantID);
                    if (lPackagePosID > 0)
                    {
                        lstPositions.Add(lPackagePosID);
                    }
                    oRs.MoveNext();
                }

                // The total weight is recalculated even when nothing was added.
                mUpdatePackageTotalWeight(oClientInfo, lPackageID);
                return lstPositions;
            }
        }
        public static int glAddPackagePosition(ClientInfo oClientInfo, int lPackageID, int lOrderID, int lOrderPosID, decimal cQuantity, int lVariantID)
        {

            decimal cQuantityInPackage;
            // cQuantityMax starts as the requested quantity and becomes the full available
            // quantity when that is taken instead; it drives the weight check.
            decimal cAvailableWeight = 0, cQuantityMax = cQuantity;
            int lPackagePosID = 0;
            string sUnit = "";
            decimal cWeightProduct = 0;
            string sClause;
            QueryParams oParams = new QueryParams();

            sClause = "sop.OrderPosID=" + lOrderPosID.ToString();
            if (lVariantID > 0) sClause = sClause.gsClauseAnd("pv.VariantID=" + lVariantID.ToString());
            sClause = sClause.gsClauseAnd("IIF(sopv.variantWeight > 0 or sopv.Quantity>0, sopv.Quantity-(ISNULL(sopp.Quantity,0)),sop.Quantity-(ISNULL(sopp.Quantity,0))) > 0");
            var oRs = DataMethods.grsGetDBRecordset(oClientInfo, "sop.orderposid,sop.ProductID, ISNULL(pv.VariantID,0) as VariantID,sop.HasVariants,ISNULL(pv.VariantDesc,'') as VariantDesc, IIF(sopv.variantWeight > 0 or sopv.Quantity>0,sopv.Quantity-(ISNULL(sopp.Quantity,0)),sop.Quantity-(ISNULL(sopp.Quantity,0))) as Quantity,sop.Unit, IIF(sopv.variantWeight > 0,sopv.VariantWeight,sop.[Weight] * UnitConversion) as [Weight], IIF(sopv.variantWeight > 0,sopv.Quantity*sopv.VariantWeight,sop.WeightS) as WeightS,WeightUnit", "tdSalesOrderPos as sop LEFT JOIN tdSalesOrderPosVariants as sopv ON sop.OrderPosID = sopv.OrderPosID " +
            "LEFT JOIN tdProductVariants as pv ON pv.VariantID = sopv.VariantID AND pv.ProductID = sop.ProductID " +
            "LEFT JOIN tdSalesOrderPackagePos as sopp ON sopp.SalesOrderPosID = sop.OrderPosID and sopp.VariantID = pv.VariantID", sClause, "", "");

            // No row means nothing is left to pack for this position or variant.
            if (oRs.EOF)
            {
                oClientInfo.oErrors.bClear();
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Keinen Datensatz gefunden"));
                return 0;
            }
            // More than one row means the position has several variants with open quantity, so the
            // caller must pick one.
            if (oRs.RecordCount > 1)
            {
                oClientInfo.oErrors.bClear();
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Bitte Variante angeben"));
                return 0;
            }

            string sClauseVariant = "";
            if (oRs.oItem("VariantID").lValue > 0)
            {
                lVariantID = oRs.oItem("VariantID").lValue;
                sClauseVariant = " AND VariantID = " + lVariantID;
            }

            // noch zulässiges Gewicht der Verpackung ermitteln
            decimal cWeightMaxAddFreq = DataMethods.gcGetDBValue(oClientInfo,
            "ISNULL(MaxWeight,0)-ISNULL(pt.PackageWeight,0)-ISNULL(PWeight,0) as AllowedWeight",
              "tdPackagesTypes AS pt INNER JOIN tdSalesOrderPackages AS sop ON pt.PackageTypeID=sop.PackageType " +
              "LEFT JOIN (SELECT SUM(WeightS) as PWeight,PackageID FROM tdSalesOrderPackagePos " +
              "WHERE PackageID =" + lPackageID + " GROUP BY PackageID) AS opp ON opp.PackageID = sop.PackageID", "sop.PackageID=" + lPackageID, 0);

            // bereits verpackte Menge der Position
            cQuantityInPackage = DataMethods.gcGetDBValue(oClientInfo,
            "SUM(Quantity) as Quantity", "tdSalesOrderPackagePos", "SalesOrderPosID=" + lOrderPosID + sClauseVariant, decimal.Zero);
            // davon bereits in dieser Verpackung enthaltene Menge
            if (cQuantityInPackage > 0)
                cAvailableWeight = DataMethods.gcGetDBValue(oClientInfo,
                "SUM(Quantity) as Quantity", "tdSalesOrderPackagePos", "SalesOrderPosID=" + lOrderPosID + " AND PackageID=" + lPackageID + sClauseVariant, decimal.Zero);
            lPackagePosID = RecordID.glGetNextRecordID(oClientInfo, "tdSalesOrderPackagePos");
            sUnit = oRs.oItem("WeightUnit").sValue;
            cWeightProduct = oRs.oItem("Weight").cValue;
            // The product weight is converted to kilograms using the row's weight unit.
            cWeightProduct = WeightUnits.gcConvertToKg(oClientInfo, cWeightProduct, sUnit);

            // The amount already in this package counts as available again because its row is
            // replaced below. Example: open quantity 10, packed 4 in total of which 3 are here,
            // gives 10 − 4 + 3 = 9.
            decimal cAvailableQuantity = oRs.oItem("Quantity").cValue - cQuantityInPackage + cAvailableWeight;
            oParams.AddParamInt("PackagePosID", lPackagePosID);
            oParams.AddParamInt("PackageID", lPackageID);
            oParams.AddParamInt("SalesOrderPosID", lOrderPosID);
            oParams.AddParamInt("ProductID", oRs.oItem("ProductID").lValue);
            // A quantity of 0 or less, or more than is available, packs everything available.
            if (cQuantity <= decimal.Zero || cQuantity > cAvailableQuantity)
            {
                cQuantityMax = cAvailableQuantity;

                oParams.AddParamCurr("Quantity", cAvailableQuantity);
                oParams.AddParamCurr("WeightS", cWeightProduct * cAvailableQuantity);
            }
            else
            {
                // Otherwise the new row holds the requested quantity plus what this package
                // already held. Example: 2 requested with 3 already present gives a row of 5.
                oParams.AddParamCurr("Quantity", cQuantity + cAvailableWeight);
                oParams.AddParamCurr("WeightS", cWeightProduct * (cQuantity + cAvailableWeight));
            }

            oParams.AddParam("Unit", oRs.oItem("Unit").sValue);
            oParams.AddParamCurr("Weight", cWeightProduct);
            oParams.AddParamInt("VariantID", lVariantID);
            // The check compares the product weight times cQuantityMax with the allowed weight; on
            // overflow nothing is written and 0 is returned.
            if (cWeightMaxAddFreq - cWeightProduct * cQuantityMax < decimal.Zero)
            {
                oClientInfo.oErrors.bClear();
                oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Maximalgewicht der Verpackung überschritten"));
                return 0;
            }
            else
            {
                // Existing rows for this order position in this package are deleted so that the
                // insert holds the combined quantity.
                if (cAvailableWeight > decimal.Zero) DataMethods2.glDBDelete(oClientInfo, "tdSalesOrderPackagePos", "SalesOrderPosID=" + lOrderPosID + " AND PackageID=" + lPackageID);
                DataMethods2.glDBExecutePQ(oClientInfo, "INSERT INTO tdSalesOrderPackagePos" +
                    "(PackagePosID,PackageID,SalesOrderPosID,ProductID,Quantity,Unit,Weight,WeightS,VariantID)" +
                    " VALUES" +
                    "(@PackagePosID,@PackageID,@SalesOrderPosID,@ProductID,@Quantity,@Unit,@Weight,@WeightS,@VariantID)", oParams);

                DynamicObject dArgs = new DynamicObject();
                dArgs.set_Prop("PackageID", lPackageID);
                dArgs.set_Prop("PackagePosID", lPackagePosID);
                string sErrorText = "";
                // An after-event handler can reject the row; the inserted row is then deleted and
                // 0 is returned with the handler's text.
                if (!SysEvents.gbRaiseAfterEventObject(oClientInfo, "ShipmentCarrierTools", "AddPackagePos", "", dArgs, ref sErrorText))
                {
                    DataMethods2.glDBDelete(oClientInfo, "tdSalesOrderPackagePos", "PackagePosID=" + lPackagePosID);
                    oClientInfo.oErrors.bClear();
                    oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, sErrorText));
                    return 0;
                }
                return lPackagePosID;
            }
        }

        private static void mUpdatePackageTotalWeight(ClientInfo oClientInfo, int lPackageID)
        {
            // Package 0 is ignored.
            if (lPackageID == 0) return;
            decimal cWeight = 0;
            try
            {
                // Total weight is the sum of the positions' WeightS plus the package type weight,
                // taken once through MAX. Example: 0.5 + 2 + 3 = 5.5.
                cWeight = DataMethods.gcGetDBValue(oClientInfo, "SUM(ISNULL(opp.WeightS,0))+ MAX(ISNULL(pt.PackageWeight,0)) AS TotalWeight", "tdSalesOrderPackages AS op LEFT JOIN tdSalesOrderPackagePos AS opp ON op.PackageID = opp.PackageID LEFT JOIN tdPackagesTypes AS pt ON pt.PackageTypeID = op.PackageType ", "op.PackageID = " + lPackageID.gs2Sql(), cWeight);
                DataMethods2.glDBExecute(oClientInfo, "UPDATE tdSalesOrderPackages SET TotalWeight = " + cWeight.gs2Sql() + " WHERE PackageID=" + lPackageID.gs2Sql());
            }
            catch { }
        }

        public static void gDeletePackage(ClientInfo oClientInfo, int lPackageID)
        {
            // Deletes the package row and its positions; no event is raised.
            DataMethods2.glDBDelete(oClientInfo, "tdSalesOrderPackages", "PackageID=" + lPackageID);
            DataMethods2.glDBDelete(oClientInfo, "tdSalesOrderPackagePos", "PackageID=" + lPackageID);
        }
        public static void gDeletePackagePos(ClientInfo oClientInfo, int lPackagePosID)
        {
            int lPackageID = 0;
            // The package ID is read before the delete because the row is gone afterwards; when
            // nothing is found it stays 0 and the weight update below does nothing.
            lPackageID = DataMethods.glGetDBValue(oClientInfo, "PackageID", "tdSalesOrderPackagePos", "PackagePosID=" + lPackagePosID, 0, PublicEnums.wfEnumDataSources.wfDataSourceClient);
            DataMethods2.glDBDelete(oClientInfo, "tdSalesOrderPackagePos", "PackagePosID=" + lPackagePosID);
            mUpdatePackageTotalWeight(oClientInfo, lPackageID);
        }

        //SSCC-Code erzeugen: 17 Stellen plus Prüfziffer
        private static string msGenerateSSCC(ClientInfo oClientInfo)
        {
            string sSSCC = "";

            // Without a base number no SSCC is produced and an empty string is returned.
            string sSSCCBaseNumber = GeneralProperties.gsGetGeneralProperty(oClientInfo, "DeliverySSCCBaseNumber", "", 0, 0);

            if (sSSCCBaseNumber.bIsNullOrEmpty())
            {
                return "";
            }

            // The counter is taken from the record counter named "SSCC".
            int lNextRecordID = RecordID.glGetNextRecordID(oClientInfo, "SSCC");

            int lStart = GeneralProperties.glGetGeneralProperty(oClientInfo, "DeliverySSCCStart", "0", 0, 0);

            // A counter below the configured start is raised to the start and written back to
            // tsRecordIDs, so the next call continues from there.
            if (lNextRecordID < lStart)
            {
                lNextRecordID = lStart;
                DataMethods2.glDBUpdate(oClientInfo, "tsRecordIDs", "MaxRecordID=" + lStart, "TableName = 'SSCC'");
            }

            // Zeros pad the counter so that base plus counter gives 17 digits. Example: a base of
            // 7 digits and counter 42 give "0000000042". A longer combination is not cut.
            string lCounterNumber = lNextRecordID.ToString().PadLeft(17 - sSSCCBaseNumber.Length, '0');

            int lCheckDigit = mlGetGTINCheckDigit(sSSCCBaseNumber + lCounterNumber);

            // The check digit is appended, giving 18 digits when base plus counter have 17.
            sSSCC = sSSCCBaseNumber + lCounterNumber + lCheckDigit.ToString();

            return sSSCC;
        }
        // GS1-Prüfziffer: von rechts beginnend wird jede zweite Ziffer mit 3 gewichtet
        private static int mlGetGTINCheckDigit(string sCode)
        {
            // Any non-digit character makes int.Parse throw FormatException.
            int sum = 0;
            for (int i = 0; i < sCode.Length; i++)
            {
                //bei der letzten Zahl anfangen und bis zur ersten gehen
                int digit = int.Parse(sCode.Substring(sCode.Length - 1 - i, 1));

                //jede 2.Zahl wird * 3
                if (i % 2 == 0) { sum += digit * 3; }
                else { sum += digit; }
            }

            // Example "123": from the right 3×3 + 2×1 + 1×3 = 14, so the digit is 10 − 4 = 6; a
            // sum divisible by 10 gives 0.
            if (sum % 10 == 0) return 0;
            else { return 10 - sum % 10; }
        }
        #endregion
    }
}
